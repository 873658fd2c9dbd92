namespace App.Svg
{
    #region Used Namespaces
    using System;
    using System.Drawing;
    using System.Xml;
    #endregion

    /// <summary>
    /// The feOffset primitive: the input moved by dx, dy pixels, transparent where nothing moved
    /// in.
    /// </summary>
    internal class FeOffset : NorvoZo.FilterPrimitive
    {
        internal FeOffset(XmlElement node)
            : base(node)
        {
            m_strName = "feOffset";

            // Both default to 0; fractions round to whole pixels.
            m_iDx = (int)Math.Round(FeComposite.ParseNumber(node.GetAttribute("dx"), 0));
            m_iDy = (int)Math.Round(FeComposite.ParseNumber(node.GetAttribute("dy"), 0));
        }

        /// <summary>
        /// Moves the whole image; there is no subregion to clip to here.
        /// </summary>
        internal Bitmap Apply(Bitmap imageIn)
        {
            int width = imageIn.Width;
            int height = imageIn.Height;
            byte[] bytesIn = SvgHelper.GetPixelBytes(imageIn);
            byte[] bytesResult = new byte[width * height * 4];

            // The columns that receive a pixel, so a row copies in one block.
            int xFrom = Math.Max(0, m_iDx);
            int xTo = Math.Min(width, width + m_iDx);

            if (xTo > xFrom)
            {
                for (int y = Math.Max(0, m_iDy); y < Math.Min(height, height + m_iDy); y++)
                {
                    Buffer.BlockCopy(bytesIn, ((y - m_iDy) * width + xFrom - m_iDx) * 4,
                        bytesResult, (y * width + xFrom) * 4, (xTo - xFrom) * 4);
                }
            }

            return SvgHelper.CreateBitmap(bytesResult, width, height);
        }

        private int m_iDx;
        private int m_iDy;
    }
}
