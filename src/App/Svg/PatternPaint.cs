namespace App.Svg
{
	using System;
	using System.Drawing;
	using System.Drawing.Drawing2D;

	/// <summary>
	/// Represents a <i>pattern</i> paint server: the shapes of one tile, repeated over the painted shape.
	/// </summary>
	/// <remarks>
	/// The tile is painted with one brush, that of the tile's fill. DrawPath fills
	/// <see cref="PatternPath" /> with the brush <see cref="CreateBrush" /> returns, clipped to the shape.
	/// </remarks>
	/// <seealso href="https://www.w3.org/TR/SVG11/pservers.html#Patterns">SVG 1.1 Patterns</seealso>
	internal class PatternPaint : FillPaint
	{
		#region Constructors and Destructors
		/// <summary>
		/// Initializes a new instance of the <see cref="PatternPaint" /> class.
		/// </summary>
		/// <param name="id">The <i>id</i> of the <i>pattern</i> element.</param>
		/// <param name="userSpaceOnUse">Whether <i>patternUnits</i> is userSpaceOnUse; else the tile is in
		/// fractions of the painted shape's bounding box.</param>
		/// <param name="tile">The tile: <i>x</i>, <i>y</i>, <i>width</i> and <i>height</i>.</param>
		/// <param name="content">The shapes of the tile, in user space with the tile's origin at 0, 0.</param>
		/// <param name="tileFill">The paint of the tile's shapes; null paints nothing.</param>
		internal PatternPaint(string id, bool userSpaceOnUse, RectangleF tile, GraphicsPath content, FillPaint tileFill)
		{
			this.id = id;
			this.userSpaceOnUse = userSpaceOnUse;
			this.tile = tile;
			this.content = content;
			this.tileFill = tileFill;
		}
		#endregion

		#region Fields

		/// <summary>
		/// Most copies of the tile laid over one shape.
		/// </summary>
		private const int MaximumTiles = 100000;

		/// <summary>
		/// The <i>id</i> of the pattern.
		/// </summary>
		private string id;

		/// <summary>
		/// Whether the tile is in user space rather than in fractions of the bounding box.
		/// </summary>
		private bool userSpaceOnUse;

		/// <summary>
		/// The tile rectangle.
		/// </summary>
		private RectangleF tile;

		/// <summary>
		/// The shapes of one tile.
		/// </summary>
		private GraphicsPath content;

		/// <summary>
		/// The paint of the tile's shapes.
		/// </summary>
		private FillPaint tileFill;

		/// <summary>
		/// The tiles laid over the last shape painted, on the surface.
		/// </summary>
		private GraphicsPath patternPath;
		#endregion

		#region Public Properties

		/// <summary>
		/// Gets the <i>id</i> of the pattern.
		/// </summary>
		public override string Identifier
		{
			get { return this.id; }
		}

		/// <summary>
		/// Gets the tiles laid over the shape last passed to <see cref="CreateBrush" />, mapped to the surface.
		/// </summary>
		internal GraphicsPath PatternPath
		{
			get { return this.patternPath; }
		}
		#endregion

		#region Public Methods

		/// <summary>
		/// Lays the tiles over the shape into <see cref="PatternPath" /> and creates the brush that fills them.
		/// </summary>
		/// <param name="document">The document being drawn.</param>
		/// <param name="path">The shape, already mapped to the surface by its transforms and the document's.</param>
		/// <returns>The brush of the tile's fill, or null when the pattern paints nothing.</returns>
		internal override Brush CreateBrush(SvgDocument document, SvgPath path)
		{
			this.patternPath = null;

			if (this.tileFill == null || this.content.PointCount == 0)
				return null;

			// The shape went through its transforms in array order, then through the document's.
			Matrix matrix = new Matrix();
			if (path.Transforms != null)
			{
				foreach (NorvoZo.ITransformAttribute transform in path.Transforms)
					matrix.Multiply(transform.Matrix, MatrixOrder.Append);
			}

			float[] values = document.TransformValues;
			matrix.Multiply(new Matrix(values[0], values[1], values[2], values[3], values[4], values[5]), MatrixOrder.Append);

			if (!matrix.IsInvertible)
				return null;

			RectangleF bounds;
			using (Matrix inverse = matrix.Clone())
			using (GraphicsPath user = (GraphicsPath)path.Path.Clone())
			{
				inverse.Invert();
				user.Transform(inverse);
				bounds = user.GetBounds();
			}

			RectangleF cell = this.userSpaceOnUse ? this.tile : new RectangleF(
				bounds.X + this.tile.X * bounds.Width, bounds.Y + this.tile.Y * bounds.Height,
				this.tile.Width * bounds.Width, this.tile.Height * bounds.Height);

			if (cell.Width <= 0 || cell.Height <= 0)
				return null;

			// The tiles whose cells meet the shape's bounds.
			int left = (int)Math.Floor((bounds.Left - cell.X) / cell.Width);
			int right = (int)Math.Ceiling((bounds.Right - cell.X) / cell.Width);
			int top = (int)Math.Floor((bounds.Top - cell.Y) / cell.Height);
			int bottom = (int)Math.Ceiling((bounds.Bottom - cell.Y) / cell.Height);

			if ((long)(right - left) * (bottom - top) > MaximumTiles)
				return null;

			GraphicsPath tiles = new GraphicsPath(FillMode.Winding);
			using (Matrix offset = new Matrix())
			{
				for (int j = top; j < bottom; j++)
				{
					for (int i = left; i < right; i++)
					{
						using (GraphicsPath copy = (GraphicsPath)this.content.Clone())
						{
							offset.Reset();
							offset.Translate(cell.X + i * cell.Width, cell.Y + j * cell.Height);
							copy.Transform(offset);
							tiles.AddPath(copy, false);
						}
					}
				}
			}

			tiles.Transform(matrix);
			this.patternPath = tiles;

			return this.tileFill.CreateBrush(document, path);
		}
		#endregion
	}
}
