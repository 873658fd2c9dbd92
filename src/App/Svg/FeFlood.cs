namespace App.Svg
{
    #region Used Namespaces
    using System;
    using System.Drawing;
    using System.Xml;
    #endregion

    /// <summary>
    /// The feFlood primitive: the subregion filled with flood-color at flood-opacity.
    /// </summary>
    internal class FeFlood : NorvoZo.FilterPrimitive
    {
        internal FeFlood(XmlElement node)
            : base(node)
        {
            m_strName = "feFlood";

            // flood-color defaults to black and flood-opacity to 1; a colour that cannot be read
            // (or none) floods transparent.
            string color = FeComposite.GetProperty(node, "flood-color");
            Color? parsed = string.IsNullOrEmpty(color) ? Color.Black : StyleParser.ParseColor(color);
            float opacity = Math.Max(0f, Math.Min(1f,
                FeComposite.ParseNumber(FeComposite.GetProperty(node, "flood-opacity"), 1f)));

            m_clrFlood = parsed.HasValue ?
                Color.FromArgb((int)(parsed.Value.A * opacity + 0.5f), parsed.Value) : Color.Transparent;
        }

        internal Bitmap Apply(Bitmap imageIn, RectangleF filterPathBounds, float fontSize)
        {
            int width = imageIn.Width;
            int height = imageIn.Height;
            byte[] bytesResult = new byte[width * height * 4];
            Rectangle rc = FeComposite.ToPixelRect(
                ToClipBounds(filterPathBounds, fontSize), width, height);

            // Premultiplied BGRA of the flood colour.
            int a = m_clrFlood.A;
            byte[] pixel = new byte[]
            {
                (byte)((m_clrFlood.B * a + 127) / 255),
                (byte)((m_clrFlood.G * a + 127) / 255),
                (byte)((m_clrFlood.R * a + 127) / 255),
                (byte)a
            };

            for (int y = rc.Top; y < rc.Bottom; y++)
                for (int x = rc.Left; x < rc.Right; x++)
                    Buffer.BlockCopy(pixel, 0, bytesResult, (y * width + x) * 4, 4);

            return SvgHelper.CreateBitmap(bytesResult, width, height);
        }

        private Color m_clrFlood;
    }
}
