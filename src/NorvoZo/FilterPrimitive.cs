/*
 * Base for filter primitives. The XmlElement constructor reads the attributes every primitive
 * shares: the in and result names plus a subregion. ToClipBounds turns that subregion into a pixel
 * rectangle measured against the filtered shape's bounds. Subclasses set m_strName themselves.
 */
namespace NorvoZo
{
	#region Used Namespaces
	using System.Xml;
    using System.Drawing;

	#endregion

    abstract internal class FilterPrimitive
    {
		#region Private Members

        protected App.Svg.StyleLength RegionX;
		protected App.Svg.StyleLength RegionY;
		protected App.Svg.Length m_lngWidth;
		protected App.Svg.Length m_lngHeight;
        private string m_strResult;

        protected string m_strName;

		/// <summary>
		/// Starts empty and stays empty unless in has a value. Result instead stays null when
		/// result is missing or empty.
		/// </summary>
		private string m_strIn = "";
        #endregion

		#region Constructors and Destructors

        internal FilterPrimitive()
		{
		}

		internal FilterPrimitive(XmlElement node)
		{
			string strX = node.GetAttribute("x");
			string strY = node.GetAttribute("y");
			string strWidth = node.GetAttribute("width");
			string strHeight = node.GetAttribute("height");
			string strIn = node.GetAttribute("in");

			if (!string.IsNullOrEmpty(strIn))
				m_strIn = strIn;
			
			string strResult = node.GetAttribute("result");
			if (!string.IsNullOrEmpty(strResult))
                m_strResult = strResult;

			// Missing subregion attributes default to a 0 percent offset and a 100 percent size.
			RegionX = string.IsNullOrEmpty(strX) ?
				new App.Svg.StyleLength(0f, App.Svg.Length.LengthUnit.Percent) : new App.Svg.StyleLength(strX);

			RegionY = string.IsNullOrEmpty(strY) ? 
				new App.Svg.StyleLength(0f, App.Svg.Length.LengthUnit.Percent) : new App.Svg.StyleLength(strY);

			m_lngWidth = string.IsNullOrEmpty(strWidth) ? 
				new App.Svg.Length(100, App.Svg.Length.LengthUnit.Percent) : new App.Svg.Length(strWidth);

			m_lngHeight = string.IsNullOrEmpty(strHeight) ? 
				new App.Svg.Length(100, App.Svg.Length.LengthUnit.Percent) : new App.Svg.Length(strHeight);
		}
		#endregion

		#region Properties

		internal string Name
		{
			get { return m_strName; }
		}

		internal string In
		{
			get { return m_strIn; }
		}

		internal string Result
		{
			get { return m_strResult; }
		}

		#endregion

        /// <summary>
        /// A percentage offset counts as relative to the bounds, so the bounds' own X or Y is
        /// added. Other units count as absolute positions and get no offset. Width and height are
        /// converted against the bounds' width and height, with fontSize passed on to the
        /// conversion.
        /// </summary>
        internal RectangleF ToClipBounds(RectangleF filterPathBounds, float fontSize)
        {
            float x = (RegionX.Amount.Unit == App.Svg.Length.LengthUnit.Percent
                ? filterPathBounds.X : 0) + App.Svg.SvgHelper.ToPixels(RegionX, filterPathBounds.Width, fontSize);

            float y = (RegionY.Amount.Unit == App.Svg.Length.LengthUnit.Percent
                ? filterPathBounds.Y : 0) + App.Svg.SvgHelper.ToPixels(RegionY, filterPathBounds.Height, fontSize);

            float width = App.Svg.SvgHelper.ToPixels(m_lngWidth, filterPathBounds.Width, fontSize);
            float height = App.Svg.SvgHelper.ToPixels(m_lngHeight, filterPathBounds.Height, fontSize);

            return new RectangleF(x, y, width, height);
        }
	}
}
