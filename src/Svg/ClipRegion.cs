namespace Svg
{
	using System.Drawing;

	/// <summary>
	/// Provides extended information for a rectangle in a clip area.
	/// </summary>
	/// <seealso href="https://w3c.github.io/svgwg/svg2-draft/masking.html#OverflowAndClipProperties">SVG 2 Masking: Rendering, Overflow and Clipping</seealso>
	internal class ClipRegion
	{
		/// <summary>
		/// Specifies the kind of the region.
		/// </summary>
		private readonly ClipRegion.RegionKind kind;

		/// <summary>
		/// The bounding rectangle.
		/// </summary>
		private RectangleF bounds;

		/// <summary>
		/// Initializes a new instance of the <see cref="ClipRegion" /> class.
		/// </summary>
		/// <param name="rectangle">The clipping rectangle.</param>
		/// <param name="kind">Specifies the kind of the region.</param>
		internal ClipRegion(RectangleF rectangle, ClipRegion.RegionKind kind)
		{
			// RectangleF is a struct, so later changes to the caller's rectangle do not reach this
			// region. The kind is fixed for the object's lifetime.
			this.kind = kind;
			bounds = rectangle;
		}

		/// <summary>
		/// Specifies the kind of a <see cref="ClipRegion" />.
		/// </summary>
		internal enum RegionKind
		{
			/// <summary>
			/// Included region
			/// </summary>
			Included,
			/// <summary>
			/// Excluded region
			/// </summary>
			Excluded,
		}

		#region Public Properties

		/// <summary>
		/// Gets the <i><see cref="ClipRegion" /></i> kind.
		/// </summary>
		internal ClipRegion.RegionKind Kind
		{
			get { return this.kind; }
		}

		/// <summary>
		/// Gets the <i><see cref="ClipRegion" /></i> rectangle.
		/// </summary>
		internal RectangleF Bounds
		{
			get { return this.bounds; }
		}
		#endregion
	}
}
