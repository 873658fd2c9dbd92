namespace App.Svg
{
    #region Used Namespaces
    using System;
    using System.Drawing;
    using System.Xml;
    #endregion

    /// <summary>
    /// The feGaussianBlur primitive, approximated as the SVG 1.1 filter chapter allows by three
    /// successive box blurs in each direction, on premultiplied colour.
    /// </summary>
    internal class FeGaussianBlur : NorvoZo.FilterPrimitive
    {
        internal FeGaussianBlur(XmlElement node)
            : base(node)
        {
            m_strName = "feGaussianBlur";

            // One number serves both directions; two are x then y. Absent means 0 (no blur).
            float[] deviation = FeComposite.ParseNumbers(node.GetAttribute("stdDeviation"));
            if (deviation.Length > 0)
            {
                m_fDeviationX = deviation[0];
                m_fDeviationY = deviation.Length > 1 ? deviation[1] : deviation[0];
            }
        }

        /// <summary>
        /// Blurs the input by the deviations times scale. With alphaOnly (the input is SourceAlpha
        /// or BackgroundAlpha) only the alpha is blurred and the colour stays black. A deviation
        /// that is zero or less leaves its direction unblurred. The result is clipped to the
        /// subregion (font size 16 for its lengths).
        /// </summary>
        internal Bitmap Apply(Bitmap imageIn, float scale, RectangleF filterPathBounds, bool alphaOnly)
        {
            int width = imageIn.Width;
            int height = imageIn.Height;
            byte[] bytesIn = SvgHelper.GetPixelBytes(imageIn);

            int boxX = BoxSize(m_fDeviationX * scale);
            int boxY = BoxSize(m_fDeviationY * scale);

            int firstChannel = alphaOnly ? 3 : 0;
            int[] line = new int[Math.Max(width, height)];
            int[] work = new int[line.Length];

            for (int c = firstChannel; c < 4; c++)
            {
                if (boxX > 1)
                {
                    for (int y = 0; y < height; y++)
                    {
                        for (int x = 0; x < width; x++)
                            line[x] = bytesIn[(y * width + x) * 4 + c];
                        BlurLine(line, work, width, boxX);
                        for (int x = 0; x < width; x++)
                            bytesIn[(y * width + x) * 4 + c] = (byte)line[x];
                    }
                }

                if (boxY > 1)
                {
                    for (int x = 0; x < width; x++)
                    {
                        for (int y = 0; y < height; y++)
                            line[y] = bytesIn[(y * width + x) * 4 + c];
                        BlurLine(line, work, height, boxY);
                        for (int y = 0; y < height; y++)
                            bytesIn[(y * width + x) * 4 + c] = (byte)line[y];
                    }
                }
            }

            byte[] bytesResult = new byte[bytesIn.Length];
            Rectangle rc = FeComposite.ToPixelRect(ToClipBounds(filterPathBounds, 16f), width, height);

            for (int y = rc.Top; y < rc.Bottom; y++)
            {
                for (int x = rc.Left; x < rc.Right; x++)
                {
                    int i = (y * width + x) * 4;
                    byte alpha = bytesIn[i + 3];
                    bytesResult[i + 3] = alpha;

                    // Rounding each channel on its own may leave a colour one above its alpha.
                    if (!alphaOnly)
                    {
                        bytesResult[i] = Math.Min(bytesIn[i], alpha);
                        bytesResult[i + 1] = Math.Min(bytesIn[i + 1], alpha);
                        bytesResult[i + 2] = Math.Min(bytesIn[i + 2], alpha);
                    }
                }
            }

            return SvgHelper.CreateBitmap(bytesResult, width, height);
        }

        /// <summary>
        /// The box size d = floor(s * 3 * sqrt(2 * pi) / 4 + 0.5) of the spec; 0 for no blur.
        /// </summary>
        private static int BoxSize(float deviation)
        {
            if (!(deviation > 0))
                return 0;
            return (int)Math.Floor(deviation * 3.0 * Math.Sqrt(2.0 * Math.PI) / 4.0 + 0.5);
        }

        /// <summary>
        /// Three box blurs of one line, transparent beyond its ends. An odd size d gives three
        /// boxes of d centred on the pixel; an even d gives a box of d centred between the pixel
        /// and its left neighbour, one of d centred between it and its right neighbour, and one of
        /// d + 1 centred on it.
        /// </summary>
        private static void BlurLine(int[] line, int[] work, int length, int d)
        {
            if (d % 2 == 1)
            {
                BoxPass(line, work, length, d / 2, d / 2);
                BoxPass(work, line, length, d / 2, d / 2);
                BoxPass(line, work, length, d / 2, d / 2);
            }
            else
            {
                BoxPass(line, work, length, d / 2, d / 2 - 1);
                BoxPass(work, line, length, d / 2 - 1, d / 2);
                BoxPass(line, work, length, d / 2, d / 2);
            }

            Array.Copy(work, line, length);
        }

        /// <summary>
        /// One box: each target value is the rounded mean of the source values from before
        /// pixels to the left to after pixels to the right.
        /// </summary>
        private static void BoxPass(int[] source, int[] target, int length, int before, int after)
        {
            int size = before + after + 1;
            int sum = 0;

            for (int i = 0; i < Math.Min(after, length); i++)
                sum += source[i];

            for (int i = 0; i < length; i++)
            {
                if (i + after < length)
                    sum += source[i + after];
                if (i - before - 1 >= 0)
                    sum -= source[i - before - 1];
                target[i] = (sum + size / 2) / size;
            }
        }

        private float m_fDeviationX;
        private float m_fDeviationY;
    }
}
