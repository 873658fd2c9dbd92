namespace App.Svg
{
	using System;
	using System.Drawing;
	using System.Drawing.Drawing2D;

	/// <summary>
	/// Represents an SVG 1.1 rotate() transform.
	/// </summary>
	/// <remarks>
	/// <para>
	/// Applying a rotation transformation of angle <i>A</i> around the point cx, cy is equivalent to:
	/// <code>
	/// matrix(cos(A) sin(A) -sin(A) cos(A) -cx*cos(A)+cy*sin(A)+cx -cx*sin(A)-cy*cos(A)+cy)
	/// </code>
	/// Note: If the optional arguments cx and cy are not supplied, the rotation is about the origin of the current user coordinate system.
	/// </para>
	/// </remarks>
	/// <seealso href="https://w3c.github.io/svgwg/svg2-draft/coords.html#TransformAttribute">Transformations</seealso>
	internal class RotateTransform : NorvoZo.ITransformAttribute
	{
		#region Constructors and Destructors
		/// <summary>
		/// Initializes a new instance of the <see cref="RotateTransform" /> class.
		/// </summary>
		/// <param name="parameter">The angle and optional X/Y center coordinates.</param>
		internal RotateTransform(float[] parameter)
		{
			// parameter needs at least one element; the angle is in degrees, as Matrix.RotateAt
			// expects.
			angle = parameter[0];
			// With only the angle, center keeps its field initializer (0, 0), which runs before
			// this body. With two values the missing y becomes 0.
			if (parameter.Length > 1)
			{
				var x = parameter[1];
				var y = parameter.Length == 3 ? parameter[2] : 0;

				center = new PointF(x, y);
			}

			m_mtxMatrix = new Matrix();
			// RotateAt applies the rotation around center: rotate(90, 10, 10) keeps the point (10,
			// 10) fixed.
			m_mtxMatrix.RotateAt(angle, this.center);
		}
		#endregion

		#region Fields
		/// <summary>
		/// The angle.
		/// </summary>
		private float angle;

		/// <summary>
		/// The center coordinates.
		/// </summary>
		private PointF center = new PointF(0, 0);
		#endregion
	}

	/// <summary>
	/// Represents an SVG 1.1 scale() transform.
	/// </summary>
	/// <seealso href="https://w3c.github.io/svgwg/svg2-draft/coords.html#TransformAttribute">Transformations</seealso>
	internal class ScaleTransform : NorvoZo.ITransformAttribute
	{
		#region Constructors and Destructors
		/// <summary>
		/// Initializes a new instance of the <see cref="ScaleTransform" /> class.
		/// </summary>
		/// <param name="parameter">The scale factor, or horizontal and vertical scale factor.</param>
		internal ScaleTransform(params float[] parameter)
		{
			// A single factor scales both axes alike: scale(2) gives (2, 2). parameter must not be
			// empty.
			var x = parameter[0];
			var y = parameter.Length > 1 ? parameter[1] : x;

			scale = new PointF(x, y);

			m_mtxMatrix = new Matrix();
			m_mtxMatrix.Scale(scale.X, scale.Y);
		}

		/// <summary>
		/// Unlike the array constructor, this one only stores the factors and does not assign
		/// m_mtxMatrix.
		/// </summary>
		internal ScaleTransform(PointF value)
		{
			scale = value;
		}
		#endregion

		#region Public Properties

		/// <summary>
		/// Gets the horizontal scale factor.
		/// </summary>
		/// <value>
		/// The horizontal scale factor.
		/// </value>
		internal float ScaleX
		{
			get
			{
				return scale.X;
			}
		}
		#endregion

		#region Fields

		/// <summary>
		/// The scale factor.
		/// </summary>
		private PointF scale;
		#endregion
	}

	/// <summary>
	/// Represents an SVG 1.1 skewX()/skewY() transform.
	/// </summary>
	/// <seealso href="https://w3c.github.io/svgwg/svg2-draft/coords.html#TransformAttribute">Transformations</seealso>
	internal class SkewTransform : NorvoZo.ITransformAttribute
	{
		#region Constructors and Destructors
		/// <summary>
		/// Initializes a new instance of the <see cref="SkewTransform" /> class.
		/// </summary>
		/// <param name="parameter">The angle.</param>
		/// <param name="isHorizonal">Specifies whether to skew around the X axis.</param>
		internal SkewTransform(float[] parameter, bool isHorizonal)
		{
			// parameter needs at least one element; the angle is in degrees.
			angle = parameter[0];
			isHorizontal = isHorizonal;

			// Degrees are converted to radians for Math.Tan: skewX(45) gives ex = 1, so x' = x +
			// y. Only one axis gets a nonzero factor.
			var ex = isHorizontal ? (float)Math.Tan(angle * Math.PI / 180) : 0;
			var ey = isHorizontal ? 0 : (float)Math.Tan(angle * Math.PI / 180);

			// In this Matrix constructor ex sits at M21 and ey at M12, so x' = x + ex·y and y' =
			// ey·x + y.
			m_mtxMatrix = new Matrix(1, ey, ex, 1, 0, 0);
		}
		#endregion

		#region Fields

		/// <summary>
		/// The angle in degrees.
		/// </summary>
		private float angle;

		/// <summary>
		/// Specifies the direction of skewing.
		/// </summary>
		private bool isHorizontal;
		#endregion
	}

	/// <summary>
	/// Represents an SVG 1.1 scale() transform with one factor for both axes.
	/// </summary>
	/// <seealso href="https://w3c.github.io/svgwg/svg2-draft/coords.html#TransformAttribute">Transformations</seealso>
	internal class SvgScaleXY : NorvoZo.ITransformAttribute
	{
		#region Constructors and Destructors
		/// <summary>
		/// Initializes a new instance of the <see cref="SvgScaleXY" /> class.
		/// </summary>
		/// <param name="scale">The scale factor of both axes.</param>
		internal SvgScaleXY(float scale)
		{
			// The same factor is applied to both axes: 0.5 halves width and height.
			this.scale = scale;

			m_mtxMatrix = new Matrix();
			m_mtxMatrix.Scale(scale, scale);
		}
		#endregion

		#region Public Properties

		/// <summary>
		/// Gets the scale factor.
		/// </summary>
		/// <value>
		/// The scale factor of both axes.
		/// </value>
		internal float Scale
		{
			get
			{
				return scale;
			}
		}
		#endregion

		#region Fields

		/// <summary>
		/// The scale factor.
		/// </summary>
		private float scale;
		#endregion
	}

	/// <summary>
	/// Represents an SVG 1.1 matrix() transform; translate(tx, ty) is matrix(1 0 0 1 tx ty).
	/// </summary>
	/// <seealso href="https://w3c.github.io/svgwg/svg2-draft/coords.html#TransformAttribute">Transformations</seealso>
	internal class MatrixTransform : NorvoZo.ITransformAttribute
	{
		#region Constructors and Destructors
		/// <summary>
		/// Initializes a new instance of the <see cref="MatrixTransform" /> class.
		/// </summary>
		/// <param name="parameter">The six values a, b, c, d, e and f.</param>
		internal MatrixTransform(float[] parameter)
		{
			// Values map in order to M11, M12, M21, M22, dx and dy. At least six are required and
			// any beyond the sixth are ignored.
			m_mtxMatrix = new Matrix(parameter[0], parameter[1], parameter[2], parameter[3], parameter[4], parameter[5]);
		}
		#endregion
	}
}
