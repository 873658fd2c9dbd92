namespace NorvoZo.Export
{
	/// <summary>
	/// Specifies an abstract SVG element class.
	/// </summary>
	internal abstract class SVGElement
	{
		/// <summary>
		/// The ID of the clipPath element.
		/// </summary>
		internal string ClipPathID { get; set; }
	}
}
