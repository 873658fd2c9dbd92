namespace App.Svg
{
	using System.Drawing;

	/// <summary>
	/// Represents the paint that fills a shape.
	/// </summary>
	/// <seealso href="https://www.w3.org/TR/SVG11/painting.html#SpecifyingPaint">SVG 1.1 Painting: Specifying paint</seealso>
	internal abstract class FillPaint : NorvoZo.IIdentifiable
	{
		#region Public Properties

		/// <summary>
		/// Gets the <i>id</i> of the paint; empty for a paint that is not a definition.
		/// </summary>
		public virtual string Identifier
		{
			get { return ""; }
		}
		#endregion

		#region Public Methods

		/// <summary>
		/// Creates the brush that fills the shape.
		/// </summary>
		/// <param name="document">The document being drawn.</param>
		/// <param name="path">The shape, already mapped to the surface.</param>
		internal abstract Brush CreateBrush(SvgDocument document, SvgPath path);
		#endregion
	}

	/// <summary>
	/// Represents a fill with one colour.
	/// </summary>
	internal class SolidFillPaint : FillPaint
	{
		#region Constructors and Destructors
		/// <summary>
		/// Initializes a new instance of the <see cref="SolidFillPaint" /> class.
		/// </summary>
		/// <param name="color">The colour, with its alpha.</param>
		internal SolidFillPaint(Color color)
		{
			this.color = color;
		}
		#endregion

		#region Fields

		/// <summary>
		/// The fill colour.
		/// </summary>
		private Color color;
		#endregion

		#region Public Methods

		/// <summary>
		/// Creates a solid brush of the colour.
		/// </summary>
		/// <param name="document">The document being drawn.</param>
		/// <param name="path">The shape, already mapped to the surface.</param>
		internal override Brush CreateBrush(SvgDocument document, SvgPath path)
		{
			return new SolidBrush(this.color);
		}
		#endregion
	}

	/// <summary>
	/// Represents the paint that strokes the outline of a shape.
	/// </summary>
	internal class StrokePaint : NorvoZo.IIdentifiable
	{
		#region Constructors and Destructors
		/// <summary>
		/// Initializes a new instance of the <see cref="StrokePaint" /> class.
		/// </summary>
		/// <param name="stroke">The stroke properties of the shape.</param>
		/// <param name="fontSize">The font size that em and ex widths refer to.</param>
		internal StrokePaint(StrokeStyle stroke, float fontSize)
		{
			this.stroke = stroke;
			this.fontSize = fontSize;
		}
		#endregion

		#region Fields

		/// <summary>
		/// The stroke properties.
		/// </summary>
		private StrokeStyle stroke;

		/// <summary>
		/// The font size that em and ex widths refer to.
		/// </summary>
		private float fontSize;
		#endregion

		#region Public Properties

		/// <summary>
		/// Gets the <i>id</i> of the paint; a stroke is never a definition.
		/// </summary>
		public string Identifier
		{
			get { return ""; }
		}
		#endregion

		#region Public Methods

		/// <summary>
		/// Creates the pen of the stroke.
		/// </summary>
		/// <param name="document">The document being drawn.</param>
		/// <param name="path">The shape; its viewport size resolves percentage widths.</param>
		/// <param name="scale">The scale that the width takes.</param>
		/// <returns>The pen, or null where the stroke is none.</returns>
		internal Pen CreatePen(SvgDocument document, SvgPath path, float scale)
		{
			Pen pen = this.stroke.CreatePen(path.Size, this.fontSize);

			if (pen != null)
				pen.Width *= scale;

			return pen;
		}
		#endregion
	}
}
