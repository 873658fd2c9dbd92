namespace App.Svg
{
    #region Used Namespaces
    using System;
    using System.Drawing;
    using System.Xml;
    #endregion

    /// <summary>
    /// The feConvolveMatrix primitive: each pixel becomes the kernel-weighted sum of its
    /// neighbours (the kernel turned half round, as the SVG 1.1 formula has it) over the divisor,
    /// plus the bias. Premultiplied colour and alpha are convolved alike; with preserveAlpha the
    /// unpremultiplied colour is convolved and the alpha kept.
    /// </summary>
    internal class FeConvolveMatrix : NorvoZo.FilterPrimitive
    {
        internal FeConvolveMatrix(XmlElement node)
            : base(node)
        {
            m_strName = "feConvolveMatrix";

            // order: one number for both sizes or two (x then y); 3 by default.
            float[] order = FeComposite.ParseNumbers(node.GetAttribute("order"));
            m_iOrderX = order.Length > 0 ? (int)order[0] : 3;
            m_iOrderY = order.Length > 1 ? (int)order[1] : m_iOrderX;

            m_afKernel = FeComposite.ParseNumbers(node.GetAttribute("kernelMatrix"));

            float sum = 0;
            foreach (float k in m_afKernel)
                sum += k;

            // The divisor defaults to the kernel's sum, or 1 where that is 0; 0 given counts as
            // not given.
            m_fDivisor = FeComposite.ParseNumber(node.GetAttribute("divisor"), 0);
            if (m_fDivisor == 0)
                m_fDivisor = sum == 0 ? 1 : sum;

            m_fBias = FeComposite.ParseNumber(node.GetAttribute("bias"), 0);
            m_iTargetX = (int)FeComposite.ParseNumber(node.GetAttribute("targetX"), m_iOrderX / 2);
            m_iTargetY = (int)FeComposite.ParseNumber(node.GetAttribute("targetY"), m_iOrderY / 2);

            string edgeMode = node.GetAttribute("edgeMode");
            m_enumEdgeMode = edgeMode == "wrap" ? EdgeMode.Wrap :
                edgeMode == "none" ? EdgeMode.None : EdgeMode.Duplicate;

            m_bPreserveAlpha = node.GetAttribute("preserveAlpha") == "true";

            // A kernel that does not match its order, or a target outside it, is in error: the
            // primitive then passes its input through.
            m_bValid = m_iOrderX > 0 && m_iOrderY > 0 && m_afKernel.Length == m_iOrderX * m_iOrderY &&
                m_iTargetX >= 0 && m_iTargetX < m_iOrderX && m_iTargetY >= 0 && m_iTargetY < m_iOrderY;
        }

        internal Bitmap Apply(Bitmap imageIn, RectangleF filterPathBounds, float fontSize)
        {
            int width = imageIn.Width;
            int height = imageIn.Height;
            byte[] bytesIn = SvgHelper.GetPixelBytes(imageIn);
            byte[] bytesResult = new byte[bytesIn.Length];
            Rectangle rc = FeComposite.ToPixelRect(
                ToClipBounds(filterPathBounds, fontSize), width, height);

            // With preserveAlpha the colour is convolved unpremultiplied.
            float[] source = new float[bytesIn.Length];
            for (int i = 0; i < bytesIn.Length; i += 4)
            {
                float a = bytesIn[i + 3] / 255f;
                source[i + 3] = a;
                for (int c = 0; c < 3; c++)
                    source[i + c] = bytesIn[i + c] / 255f / (m_bPreserveAlpha && a > 0 ? a : 1f);
            }

            float[] sum = new float[4];

            for (int y = rc.Top; y < rc.Bottom; y++)
            {
                for (int x = rc.Left; x < rc.Right; x++)
                {
                    int i = (y * width + x) * 4;

                    if (!m_bValid)
                    {
                        Buffer.BlockCopy(bytesIn, i, bytesResult, i, 4);
                        continue;
                    }

                    Array.Clear(sum, 0, 4);

                    for (int ky = 0; ky < m_iOrderY; ky++)
                    {
                        int sy = Edge(y - m_iTargetY + ky, height);
                        for (int kx = 0; kx < m_iOrderX; kx++)
                        {
                            int sx = Edge(x - m_iTargetX + kx, width);
                            if (sx < 0 || sy < 0)
                                continue;

                            float k = m_afKernel[(m_iOrderY - ky - 1) * m_iOrderX + (m_iOrderX - kx - 1)];
                            int j = (sy * width + sx) * 4;
                            for (int c = 0; c < 4; c++)
                                sum[c] += source[j + c] * k;
                        }
                    }

                    float alpha = m_bPreserveAlpha ? source[i + 3] : Clamp(sum[3] / m_fDivisor + m_fBias, 1f);
                    bytesResult[i + 3] = (byte)(alpha * 255f + 0.5f);

                    for (int c = 0; c < 3; c++)
                    {
                        float value = sum[c] / m_fDivisor + m_fBias;
                        value = m_bPreserveAlpha ? Clamp(value, 1f) * alpha : Clamp(value, alpha);
                        bytesResult[i + c] = (byte)(value * 255f + 0.5f);
                    }
                }
            }

            return SvgHelper.CreateBitmap(bytesResult, width, height);
        }

        /// <summary>
        /// The pixel index a kernel reads at a coordinate beyond the image: the nearest edge pixel
        /// (duplicate), the one from the opposite side (wrap), or -1 for transparent (none).
        /// </summary>
        private int Edge(int index, int size)
        {
            if (index >= 0 && index < size)
                return index;
            if (m_enumEdgeMode == EdgeMode.None)
                return -1;
            if (m_enumEdgeMode == EdgeMode.Wrap)
                return ((index % size) + size) % size;
            return index < 0 ? 0 : size - 1;
        }

        private static float Clamp(float value, float max)
        {
            return value < 0 ? 0 : value > max ? max : value;
        }

        #region Enumerations

        /// <summary>
        /// Duplicate comes first, as it is the default.
        /// </summary>
        internal enum EdgeMode
        {
            Duplicate,
            Wrap,
            None
        }

        #endregion

        private int m_iOrderX;
        private int m_iOrderY;
        private float[] m_afKernel;
        private float m_fDivisor;
        private float m_fBias;
        private int m_iTargetX;
        private int m_iTargetY;
        private EdgeMode m_enumEdgeMode;
        private bool m_bPreserveAlpha;
        private bool m_bValid;
    }
}
