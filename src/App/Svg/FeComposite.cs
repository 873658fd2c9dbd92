namespace App.Svg
{
    #region Used Namespaces
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Globalization;
    using System.Xml;
    #endregion

    /// <summary>
    /// The feComposite primitive: Porter-Duff composition of in over in2 (over, in, out, atop,
    /// xor) or the arithmetic combination k1*i1*i2 + k2*i1 + k3*i2 + k4, on premultiplied
    /// colour. It also holds the small helpers the other filter primitives share.
    /// </summary>
    internal class FeComposite : NorvoZo.FilterPrimitive
    {
        internal FeComposite(XmlElement node)
            : base(node)
        {
            m_strName = "feComposite";

            // Empty string when the attribute is absent; the caller then finds no input and the
            // second image counts as transparent.
            m_strIn2 = node.GetAttribute("in2");

            string op = node.GetAttribute("operator");
            if (op == "in")
                m_enumOperator = CompositeOperator.In;
            else if (op == "out")
                m_enumOperator = CompositeOperator.Out;
            else if (op == "atop")
                m_enumOperator = CompositeOperator.Atop;
            else if (op == "xor")
                m_enumOperator = CompositeOperator.Xor;
            else if (op == "arithmetic")
                m_enumOperator = CompositeOperator.Arithmetic;

            m_fK1 = ParseNumber(node.GetAttribute("k1"), 0);
            m_fK2 = ParseNumber(node.GetAttribute("k2"), 0);
            m_fK3 = ParseNumber(node.GetAttribute("k3"), 0);
            m_fK4 = ParseNumber(node.GetAttribute("k4"), 0);
        }

        internal string In2
        {
            get { return m_strIn2; }
        }

        /// <summary>
        /// Composes imageIn with imageIn2 (null counts as transparent) by the operator, inside the
        /// primitive subregion; the result is transparent elsewhere.
        /// </summary>
        internal Bitmap Apply(
            Bitmap imageIn, Bitmap imageIn2, RectangleF filterPathBounds, float fontSize)
        {
            return Combine(imageIn, imageIn2, m_enumOperator,
                ToClipBounds(filterPathBounds, fontSize), m_fK1, m_fK2, m_fK3, m_fK4);
        }

        /// <summary>
        /// imageIn over imageIn2 inside cropRect, whose coordinates scaleX turns into pixels. Used
        /// by feBlend's normal mode.
        /// </summary>
        internal static Bitmap Compose(
            Bitmap imageIn, Bitmap imageIn2, float scaleX, RectangleF cropRect)
        {
            RectangleF crop = new RectangleF(cropRect.X * scaleX, cropRect.Y * scaleX,
                cropRect.Width * scaleX, cropRect.Height * scaleX);

            return Combine(imageIn, imageIn2, CompositeOperator.Over, crop, 0, 0, 0, 0);
        }

        private static Bitmap Combine(Bitmap imageIn, Bitmap imageIn2, CompositeOperator op,
            RectangleF cropRect, float k1, float k2, float k3, float k4)
        {
            int width = imageIn.Width;
            int height = imageIn.Height;

            byte[] bytesA = SvgHelper.GetPixelBytes(imageIn);
            byte[] bytesB = imageIn2 == null ? null : SvgHelper.GetPixelBytes(imageIn2);
            int widthB = imageIn2 == null ? 0 : imageIn2.Width;
            int heightB = imageIn2 == null ? 0 : imageIn2.Height;

            byte[] bytesResult = new byte[width * height * 4];
            Rectangle rc = ToPixelRect(cropRect, width, height);

            float[] a = new float[4];
            float[] b = new float[4];

            for (int y = rc.Top; y < rc.Bottom; y++)
            {
                for (int x = rc.Left; x < rc.Right; x++)
                {
                    int i = (y * width + x) * 4;
                    int j = (y * widthB + x) * 4;
                    bool hasB = x < widthB && y < heightB;

                    for (int c = 0; c < 4; c++)
                    {
                        a[c] = bytesA[i + c] / 255f;
                        b[c] = hasB ? bytesB[j + c] / 255f : 0f;
                    }

                    // The alpha is the last of the four, so it is computed by the same formula
                    // after the colours, as the Porter-Duff rules give it.
                    float aa = a[3];
                    float ab = b[3];
                    float alpha = 0;

                    for (int c = 3; c >= 0; c--)
                    {
                        float r;
                        switch (op)
                        {
                            case CompositeOperator.In:
                                r = a[c] * ab;
                                break;
                            case CompositeOperator.Out:
                                r = a[c] * (1f - ab);
                                break;
                            case CompositeOperator.Atop:
                                r = a[c] * ab + b[c] * (1f - aa);
                                break;
                            case CompositeOperator.Xor:
                                r = a[c] * (1f - ab) + b[c] * (1f - aa);
                                break;
                            case CompositeOperator.Arithmetic:
                                r = k1 * a[c] * b[c] + k2 * a[c] + k3 * b[c] + k4;
                                break;
                            default:
                                r = a[c] + b[c] * (1f - aa);
                                break;
                        }

                        r = Math.Max(0f, Math.Min(1f, r));

                        // Premultiplied colour may not exceed its alpha (arithmetic can make it).
                        if (c == 3)
                            alpha = r;
                        else
                            r = Math.Min(r, alpha);

                        bytesResult[i + c] = (byte)(r * 255f + 0.5f);
                    }
                }
            }

            return SvgHelper.CreateBitmap(bytesResult, width, height);
        }

        #region Shared Helpers

        /// <summary>
        /// The pixels of an image of the given size that a region covers: a pixel belongs to it
        /// when its centre lies inside.
        /// </summary>
        internal static Rectangle ToPixelRect(RectangleF region, int width, int height)
        {
            int left = ClampToRange(Math.Floor(region.Left + 0.5), width);
            int top = ClampToRange(Math.Floor(region.Top + 0.5), height);
            int right = ClampToRange(Math.Floor((double)region.Left + region.Width + 0.5), width);
            int bottom = ClampToRange(Math.Floor((double)region.Top + region.Height + 0.5), height);

            return Rectangle.FromLTRB(left, top, Math.Max(left, right), Math.Max(top, bottom));
        }

        private static int ClampToRange(double value, int max)
        {
            if (double.IsNaN(value) || value < 0)
                return 0;
            return value > max ? max : (int)value;
        }

        /// <summary>
        /// The numbers of a list separated by commas and/or white space; a token that is not a
        /// number is left out.
        /// </summary>
        internal static float[] ParseNumbers(string value)
        {
            List<float> numbers = new List<float>();
            if (string.IsNullOrEmpty(value))
                return numbers.ToArray();

            foreach (string token in value.Split(
                new char[] { ',', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                float number;
                if (float.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                    numbers.Add(number);
            }

            return numbers.ToArray();
        }

        /// <summary>
        /// One number, or the fallback when the value is absent or cannot be read.
        /// </summary>
        internal static float ParseNumber(string value, float fallback)
        {
            float number;
            if (!string.IsNullOrEmpty(value) && float.TryParse(value.Trim(), NumberStyles.Float,
                CultureInfo.InvariantCulture, out number))
                return number;
            return fallback;
        }

        /// <summary>
        /// A property given as a presentation attribute or in the style attribute (which wins);
        /// an empty string when neither has it.
        /// </summary>
        internal static string GetProperty(XmlElement node, string name)
        {
            string value = node.GetAttribute(name).Trim();

            foreach (string declaration in node.GetAttribute("style").Split(';'))
            {
                int colon = declaration.IndexOf(':');
                if (colon > 0 && declaration.Substring(0, colon).Trim() == name)
                    value = declaration.Substring(colon + 1).Trim();
            }

            return value;
        }

        #endregion

        #region Enumerations

        /// <summary>
        /// Over comes first, so it is the value of an unset operator field.
        /// </summary>
        internal enum CompositeOperator
        {
            Over,
            In,
            Out,
            Atop,
            Xor,
            Arithmetic
        }

        #endregion

        private CompositeOperator m_enumOperator;
        private string m_strIn2;
        private float m_fK1;
        private float m_fK2;
        private float m_fK3;
        private float m_fK4;
    }
}
