namespace App.Svg
{
	using System;
	using System.Drawing;
	using System.Drawing.Drawing2D;

	/// <summary>
	/// Maps a viewBox into the bounds of a viewport, and clips what it draws to the viewBox.
	/// </summary>
	/// <seealso href="https://www.w3.org/TR/SVG11/coords.html#ViewBoxAttribute">The viewBox attribute</seealso>
	internal class ViewBoxTransform : NorvoZo.ITransformAttribute
	{
		#region Constructors and Destructors
		/// <summary>
		/// Initializes a new instance of the <see cref="ViewBoxTransform" /> class.
		/// </summary>
		/// <param name="viewBox">The viewBox; null or empty maps 1:1 at the origin of the bounds.</param>
		/// <param name="bounds">The viewport the viewBox is mapped into.</param>
		/// <param name="mode">The sizing step; Step2 keeps the declared size, Step4 fits the canvas.</param>
		/// <param name="level">The sizing level that goes with the step.</param>
		/// <remarks>
		/// Both pairs keep the aspect ratio: the viewBox is scaled uniformly by the smaller of the
		/// two axis ratios and centred in the bounds.
		/// </remarks>
		internal ViewBoxTransform(RectangleF? viewBox, RectangleF bounds, Modes mode, EmfToSvg level)
		{
			this.viewBox = viewBox;
			this.bounds = bounds;

			m_mtxMatrix = new Matrix();

			if (this.HasViewBox)
			{
				RectangleF box = viewBox.Value;

				scale = Math.Min(bounds.Width / box.Width, bounds.Height / box.Height);

				m_mtxMatrix.Translate(bounds.X + (bounds.Width - box.Width * scale) / 2,
					bounds.Y + (bounds.Height - box.Height * scale) / 2);
				m_mtxMatrix.Scale(scale, scale);
				m_mtxMatrix.Translate(-box.X, -box.Y);
			}
			else
				m_mtxMatrix.Translate(bounds.X, bounds.Y);
		}
		#endregion

		#region Fields

		/// <summary>
		/// The viewBox as given.
		/// </summary>
		private RectangleF? viewBox;

		/// <summary>
		/// The viewport as given.
		/// </summary>
		private RectangleF bounds;

		/// <summary>
		/// The uniform scale of the mapping.
		/// </summary>
		private float scale = 1;
		#endregion

		#region Public Properties

		/// <summary>
		/// Gets the six elements of the mapping matrix.
		/// </summary>
		internal float[] Values
		{
			get { return m_mtxMatrix.Elements; }
		}

		/// <summary>
		/// Gets the viewBox, or an empty rectangle where there is none.
		/// </summary>
		internal RectangleF ViewBox
		{
			get { return viewBox ?? RectangleF.Empty; }
		}

		/// <summary>
		/// Gets the viewport as given.
		/// </summary>
		internal RectangleF Bounds
		{
			get { return bounds; }
		}

		/// <summary>
		/// Gets whether a viewBox with a positive size was given.
		/// </summary>
		private bool HasViewBox
		{
			get { return viewBox != null && viewBox.Value.Width > 0 && viewBox.Value.Height > 0; }
		}
		#endregion

		#region Public Methods

		/// <summary>
		/// Gets the scale that lengths such as pen widths take under this mapping.
		/// </summary>
		/// <param name="graphics">The surface drawn on.</param>
		/// <param name="path">The path to be mapped.</param>
		/// <param name="clip">The clip path; started here when <paramref name="startClip"/> is set and there is none.</param>
		/// <param name="startClip">Whether to start the clip.</param>
		internal float GetScale(Graphics graphics, GraphicsPath path, ref GraphicsPath clip, bool startClip)
		{
			if (startClip && clip == null)
				clip = this.CreateClip();

			return scale;
		}

		/// <summary>
		/// Maps the path and the clip, which is started first when there is none.
		/// </summary>
		/// <param name="path">The path to map in place.</param>
		/// <param name="clip">The clip path.</param>
		internal void Transform(GraphicsPath path, ref GraphicsPath clip)
		{
			if (clip == null)
				clip = this.CreateClip();

			this.ApplyTransformation(path, ref clip);
		}

		/// <summary>
		/// Creates the clip: the viewBox or, without one, the size of the bounds at the origin.
		/// </summary>
		private GraphicsPath CreateClip()
		{
			GraphicsPath clip = new GraphicsPath();
			clip.AddRectangle(this.HasViewBox ? viewBox.Value : new RectangleF(PointF.Empty, bounds.Size));
			return clip;
		}
		#endregion
	}
}
