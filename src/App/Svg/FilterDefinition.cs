/*
 * Holds one parsed filter element: its id, a units flag, the filter region with its defaults, an
 * optional filterRes string, and the ordered primitive objects built from its child elements. The
 * XmlNode constructor does all the parsing. A second constructor only stores a source string and
 * leaves every other field at its initial value. Callers read the results through the properties,
 * and Primitives returns the list field itself rather than a copy.
 */
namespace App.Svg
{
	#region Used Namespaces
	using System.Linq;
	using System.Xml;
	#endregion

	internal class FilterDefinition : NorvoZo.IIdentifiable
	{
		#region Private Members

		private StyleLength m_crX;
		private StyleLength m_crY;
		private Length m_lngWidth;
		private Length m_lngHeight;
		private string m_strSource;
		private string m_strIdentifier = "";
		private System.Collections.Generic.List<NorvoZo.FilterPrimitive> m_filterPrimitives =
			new System.Collections.Generic.List<NorvoZo.FilterPrimitive>();
		private bool m_bObjectBoundingBox = true;
		private string m_strFilterRes = "";

		#endregion

		#region Constructors and Destructors

		/// <summary>
		/// Leaves Primitives empty, the identifier empty, bounding-box units on and the region
		/// fields at their default values.
		/// </summary>
		public FilterDefinition(string source)
		{
			this.m_strSource = source;
		}

		public FilterDefinition(XmlNode node)
		{
			// Requires an id attribute. When it is absent the indexer yields null and reading
			// Value throws.
			m_strIdentifier = node.Attributes["id"].Value;

			XmlAttribute xaFilterUnits = node.Attributes["filterUnits"];
			// Only an explicit value other than objectBoundingBox turns the flag off; a missing
			// attribute keeps it on.
			m_bObjectBoundingBox = xaFilterUnits == null || 
				xaFilterUnits.Value == "objectBoundingBox";

			XmlAttribute xaX = node.Attributes["x"];
			// Without x or y the region starts 10 percent before the object, and without width or
			// height it spans 120 percent, so by default it reaches 10 percent past each side.
			m_crX = xaX == null ? new StyleLength(-10f, Length.LengthUnit.Percent) : new StyleLength(xaX.Value);

			XmlAttribute xaY = node.Attributes["y"];
			m_crY = xaY == null ? new StyleLength(-10f, Length.LengthUnit.Percent) : new StyleLength(xaY.Value);

			XmlAttribute xaWidth = node.Attributes["width"];
			m_lngWidth = xaWidth == null ? new Length(120f, Length.LengthUnit.Percent) : new Length(xaWidth.Value);

			XmlAttribute xaHeight = node.Attributes["height"];
			m_lngHeight = xaHeight == null ? new Length(120f, Length.LengthUnit.Percent) : new Length(xaHeight.Value);
			
			XmlAttribute xaFilterRes = node.Attributes["filterRes"];
			m_strFilterRes = xaFilterRes == null ? "" : xaFilterRes.Value;

            // Only the element children are primitives; comments and whitespace text are passed over.
            foreach (XmlElement child in node.ChildNodes.OfType<XmlElement>())
            {
                // Names are matched exactly and unrecognised elements are skipped. The list keeps
                // document order, which is the order the primitives appear in Primitives.
                switch (child.Name)
                {
                    case "feBlend":
                        m_filterPrimitives.Add(new BlendFilter(child));
                        break;
                    case "feGaussianBlur":
                        m_filterPrimitives.Add(new FeGaussianBlur(child));
                        break;
                    case "feOffset":
                        m_filterPrimitives.Add(new FeOffset(child));
                        break;
                    case "feDiffuseLighting":
                        // Both lighting kinds share one class and are told apart by the name
                        // passed in.
                        m_filterPrimitives.Add(new FeLighting(child, "feDiffuseLighting"));
                        break;
                    case "feSpecularLighting":
                        m_filterPrimitives.Add(new FeLighting(child, "feSpecularLighting"));
                        break;
                    case "feComposite":
                        m_filterPrimitives.Add(new FeComposite(child));
                        break;
                    case "feMerge":
                        m_filterPrimitives.Add(new FeMerge(child));
                        break;
                    case "feFlood":
                        m_filterPrimitives.Add(new FeFlood(child));
                        break;
                    case "feTurbulence":
                        m_filterPrimitives.Add(new FeTurbulence(child));
                        break;
                    case "feColorMatrix":
                        m_filterPrimitives.Add(new FeColorMatrix(child));
                        break;
                    case "feConvolveMatrix":
                        m_filterPrimitives.Add(new FeConvolveMatrix(child));
                        break;
                }
            }
		}
		#endregion

		#region Properties

		public string Identifier
		{
			get { return m_strIdentifier; }
		}

		internal System.Collections.Generic.List<NorvoZo.FilterPrimitive> Primitives
		{
			get { return m_filterPrimitives; }
		}
		internal string SourceValue
		{
			get { return m_strSource; }
		}

		internal bool ObjectBoundingBoxUnits
		{
			get { return this.m_bObjectBoundingBox; }
		}

		internal StyleLength RegionX
		{
			get { return this.m_crX; }
		}

		internal StyleLength RegionY
		{
			get { return this.m_crY; }
		}

		internal Length RegionWidth
		{
			get { return this.m_lngWidth; }
		}

		internal Length RegionHeight
		{
			get { return this.m_lngHeight; }
		}
		#endregion
	}
}
