namespace Svg
{
	using System.Collections.Generic;

	/// <summary>
	/// Represents an SVG <i>clipPath</i> element structure.
	/// </summary>
	/// <seealso href="https://w3c.github.io/svgwg/svg2-draft/masking.html#OverflowAndClipProperties">SVG 2 Masking: Rendering, Overflow and Clipping</seealso>
	internal class ClipPath
	{
		#region Fields

		/// <summary>
		/// List of regions that form a cumulative clipping area.
		/// </summary>
		private readonly List<ClipRegion> regions = new List<ClipRegion>();
		#endregion

		#region Constructors and Destructors
		/// <summary>
		/// Initializes a new instance of the <see cref="ClipPath" /> class.
		/// </summary>
		/// <param name="clipID">Numeric identifier of the clip path.</param>
		internal ClipPath(int clipID)
		{
			// Builds the id as "D" plus the number: clipID 7 gives "D7".
			id = "D" + clipID.ToString();
		}
		#endregion

		#region Private Fields

		/// <summary>
		/// Specifies whether regions have been added to this <see cref="ClipPath" /> object.
		/// </summary>
		private bool hasRegions;

		/// <summary>
		/// The <i>id</i> attribute of the current structure.
		/// </summary>
		private readonly string id;

		/// <summary>
		/// Specifies whether the clip path is visible.
		/// </summary>
		private bool isVisible = true;
		#endregion

		#region Public Properties

		/// <summary>
		/// Gets the <i>id</i> attribute of the <i>&lt;clipPath&gt;</i> structure.
		/// </summary>
		/// <value>
		/// The <i>id</i> attribute of the <i>&lt;clipPath&gt;</i> structure, or <see langword="null" /> if no regions were added.
		/// </value>
		internal string ID
		{
			get
			{
				// Null until AddRegions has been called once, even if that call passed no regions;
				// then ID is set while RegionCount stays 0.
				if (hasRegions)
					return id;

				return null;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether the clip path is visible.
		/// </summary>
		/// <value>
		/// <see langword="true" /> if the clip path is visible; otherwise, <see langword="false" />.
		/// </value>
		internal bool IsVisible
		{
			get { return isVisible; }
			set { isVisible = value; }
		}

		/// <summary>
		/// Gets the number of regions currently held by this structure.
		/// </summary>
		/// <value>
		/// The number of regions held by this structure.
		/// </value>
		internal int RegionCount
		{
			get { return regions.Count; }
		}
		#endregion

		#region Public Methods

		/// <summary>
		/// Adds a list of regions to the internal array.
		/// </summary>
		/// <param name="rectangles">The regions to be added to the array.</param>
		internal void AddRegions(params ClipRegion[] rectangles)
		{
			hasRegions = true;
			// Regions are appended in order and duplicates are kept; a null array makes AddRange
			// throw.
			regions.AddRange(rectangles);
		}

		/// <summary>
		/// Creates the XML markup representation of the <i>&lt;clipPath&gt;</i> structure.
		/// </summary>
		/// <returns>An XML string representing this <i>&lt;clipPath&gt;</i> structure.</returns>
		public override string ToString()
		{
			// The raw id is used, so markup is produced even while ID returns null. IsVisible is
			// not consulted here.
			return SvgWriter.ClipPathMarkup(regions, id);
		}
		#endregion
	}
}
