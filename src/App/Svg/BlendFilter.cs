/*
 * Parses an feBlend element's mode and second input, then blends two bitmaps pixel by pixel for
 * the multiply, screen, darken and lighten modes. The constructor records the mode once, and Apply
 * later dispatches on it. Each blend method reads both bitmaps into byte arrays through SvgHelper,
 * combines them four bytes at a time with the fourth byte as alpha, and builds a bitmap the size
 * of the first input. Any other mode goes to FeComposite.Compose, clipped to this primitive's
 * region.
 */
namespace App.Svg
{
    #region Used Namespaces
    using System;
    using System.Drawing;
    using System.Xml;
    #endregion

    /// <summary>
    /// Adds a second input name and a blend mode to the shared primitive attributes that the base
    /// constructor reads.
    /// </summary>
    internal class BlendFilter : NorvoZo.FilterPrimitive
    {
        internal BlendFilter(XmlElement node)
            : base(node)
        {
            m_strName = "feBlend";

            // Matching is exact and case-sensitive. A missing, empty or unrecognised mode leaves
            // m_enumMode at its default, Normal, the first enum member.
            string mode = node.GetAttribute("mode");
            // GetAttribute returns an empty string rather than null when in2 is absent, so
            // SecondInput is never null for parsed elements.
            m_strIn2 = node.GetAttribute("in2");

            if (!string.IsNullOrEmpty(mode))
            {
                if (mode == "multiply")
                    m_enumMode = BlendMode.Multiply;
                else if (mode == "screen")
                    m_enumMode = BlendMode.Screen;
                else if (mode == "darken")
                    m_enumMode = BlendMode.Darken;
                else if (mode == "lighten")
                    m_enumMode = BlendMode.Lighten;
            }
        }

        internal string SecondInput
        {
            get { return m_strIn2; }
        }

        /// <summary>
        /// Both input bitmaps arrive already resolved by the caller. The filter bounds and font
        /// size only shape the crop rectangle, which is used on the Normal path alone.
        /// </summary>
        internal Bitmap Apply(
            Bitmap imageIn, Bitmap imageIn2, RectangleF filterPathBounds, float fontSize)
        {
            float scaleX = 1.0f;

            RectangleF cropRect = ToClipBounds(filterPathBounds, fontSize);

            switch (m_enumMode)
            {
                case BlendMode.Multiply: // multiply
                    {
                        return Multiply(imageIn, imageIn2);
                    }
                case BlendMode.Screen: // screen
                    {
                        return Screen(imageIn, imageIn2);
                    }
                case BlendMode.Darken: // darken
                    {
                        return Darken(imageIn, imageIn2);
                    }
                case BlendMode.Lighten: // lighten
                    {
                        return Lighten(imageIn, imageIn2);
                    }
            }

            // Reached for Normal, so plain blending is handed to compositing at a scale of 1
            // inside the primitive's clip bounds.
            return FeComposite.Compose(imageIn, imageIn2, scaleX, cropRect);
        }

        /// <summary>
        /// The loop limit comes from the second image's byte count and the result size from the
        /// first image, so both inputs are expected to share dimensions and pixel layout.
        /// </summary>
        private Bitmap Multiply(
            Bitmap imageIn, Bitmap imageIn2)
        {
            byte[] bytesSourceAlpha = SvgHelper.GetPixelBytes(imageIn);
            byte[] bytesStyle = SvgHelper.GetPixelBytes(imageIn2);

            int ubsCnt = bytesStyle.Length;
            byte[] bytesResult = new byte[ubsCnt];

            // Steps one four-byte pixel at a time. The <= ubsCnt - 4 bound stops before a partial
            // trailing pixel, and with an empty array the body never runs.
            for (int i = 0; i <= ubsCnt - 4; i += 4)
            {
                float up0 = bytesSourceAlpha[i] / 255f;
                float up1 = bytesSourceAlpha[i + 1] / 255f;
                float up2 = bytesSourceAlpha[i + 2] / 255f;
                float up3 = bytesSourceAlpha[i + 3] / 255f;

                float qa0 = bytesStyle[i] / 255f;
                float qa1 = bytesStyle[i + 1] / 255f;
                float qa2 = bytesStyle[i + 2] / 255f;
                float qa3 = bytesStyle[i + 3] / 255f;

                // Result alpha is the union of both alphas: 0.5 and 0.5 give 1 - 0.5*0.5 = 0.75,
                // and 255*0.75 = 191.25 truncates to 191.
                byte a = (byte)(255 * (1f - (1f - up3) * (1f - qa3)));

                // Each channel adds the part of one input not covered by the other's alpha to the
                // product of both. With both alphas 1 and channels 0.5 it reduces to 0.25, stored
                // as 63 after truncation.
                bytesResult[i] = (byte)
                    (255 * ((1f - up3) * qa0 + (1f - qa3) * up0 + up0 * qa0));

                bytesResult[i + 1] = (byte)
                    (255 * ((1f - up3) * qa1 + (1f - qa3) * up1 + up1 * qa1));

                bytesResult[i + 2] = (byte)
                    (255 * ((1f - up3) * qa2 + (1f - qa3) * up2 + up2 * qa2));

                bytesResult[i + 3] = a;
            }

            return SvgHelper.CreateBitmap(
                bytesResult, imageIn.Width, imageIn.Height);
        }

        /// <summary>
        /// Uses the same pixel walk and alpha rule as Multiply; only the colour formula differs.
        /// </summary>
        private Bitmap Screen(
            Bitmap imageIn, Bitmap imageIn2)
        {
            byte[] bytesSourceAlpha = SvgHelper.GetPixelBytes(imageIn);
            byte[] bytesStyle = SvgHelper.GetPixelBytes(imageIn2);

            int ubsCnt = bytesStyle.Length;
            byte[] bytesResult = new byte[ubsCnt];

            for (int i = 0; i <= ubsCnt - 4; i += 4)
            {
                float up0 = bytesSourceAlpha[i] / 255f;
                float up1 = bytesSourceAlpha[i + 1] / 255f;
                float up2 = bytesSourceAlpha[i + 2] / 255f;
                float up3 = bytesSourceAlpha[i + 3] / 255f;

                float qa0 = bytesStyle[i] / 255f;
                float qa1 = bytesStyle[i + 1] / 255f;
                float qa2 = bytesStyle[i + 2] / 255f;
                float qa3 = bytesStyle[i + 3] / 255f;

                byte a = (byte)(255 * (1f - (1f - up3) * (1f - qa3)));

                // Screen brightens: channels 0.5 and 0.5 give 0.5 + 0.5 - 0.25 = 0.75, stored as
                // 191. Alpha does not enter this colour formula.
                bytesResult[i] = (byte)
                    (255 * (qa0 + up0 - up0 * qa0));

                bytesResult[i + 1] = (byte)
                    (255 * (qa1 + up1 - up1 * qa1));

                bytesResult[i + 2] = (byte)
                    (255 * (qa2 + up2 - up2 * qa2));

                bytesResult[i + 3] = a;
            }

            return SvgHelper.CreateBitmap(
                bytesResult, imageIn.Width, imageIn.Height);
        }

        /// <summary>
        /// Shares Multiply's pixel walk and alpha rule but picks the smaller of two per-channel
        /// candidates.
        /// </summary>
        private Bitmap Darken(
            Bitmap imageIn, Bitmap imageIn2)
        {
            byte[] bytesSourceAlpha = SvgHelper.GetPixelBytes(imageIn);
            byte[] bytesStyle = SvgHelper.GetPixelBytes(imageIn2);

            int ubsCnt = bytesStyle.Length;
            byte[] bytesResult = new byte[ubsCnt];

            for (int i = 0; i <= ubsCnt - 4; i += 4)
            {
                float up0 = bytesSourceAlpha[i] / 255f;
                float up1 = bytesSourceAlpha[i + 1] / 255f;
                float up2 = bytesSourceAlpha[i + 2] / 255f;
                float up3 = bytesSourceAlpha[i + 3] / 255f;

                float qa0 = bytesStyle[i] / 255f;
                float qa1 = bytesStyle[i + 1] / 255f;
                float qa2 = bytesStyle[i + 2] / 255f;
                float qa3 = bytesStyle[i + 3] / 255f;

                byte a = (byte)(255 * (1f - (1f - up3) * (1f - qa3)));

                // Each candidate is one input's channel plus the other's channel scaled by the
                // first's transparency. Taking the minimum keeps the darker one, and with both
                // alphas 1 it is simply the smaller channel.
                bytesResult[i] = (byte)
                    (255 * Math.Min((1f - up3) * qa0 + up0, (1f - qa3) * up0 + qa0));

                bytesResult[i + 1] = (byte)
                    (255 * Math.Min((1f - up3) * qa1 + up1, (1f - qa3) * up1 + qa1));

                bytesResult[i + 2] = (byte)
                    (255 * Math.Min((1f - up3) * qa2 + up2, (1f - qa3) * up2 + qa2));

                bytesResult[i + 3] = a;
            }

            return SvgHelper.CreateBitmap(
                bytesResult, imageIn.Width, imageIn.Height);
        }

        private Bitmap Lighten(
            Bitmap imageIn, Bitmap imageIn2)
        {
            byte[] bytesSourceAlpha = SvgHelper.GetPixelBytes(imageIn);
            byte[] bytesStyle = SvgHelper.GetPixelBytes(imageIn2);

            int ubsCnt = bytesStyle.Length;
            byte[] bytesResult = new byte[ubsCnt];

            for (int i = 0; i <= ubsCnt - 4; i += 4)
            {
                float up0 = bytesSourceAlpha[i] / 255f;
                float up1 = bytesSourceAlpha[i + 1] / 255f;
                float up2 = bytesSourceAlpha[i + 2] / 255f;
                float up3 = bytesSourceAlpha[i + 3] / 255f;

                float qa0 = bytesStyle[i] / 255f;
                float qa1 = bytesStyle[i + 1] / 255f;
                float qa2 = bytesStyle[i + 2] / 255f;
                float qa3 = bytesStyle[i + 3] / 255f;

                byte a = (byte)(255 * (1f - (1f - up3) * (1f - qa3)));

                // With both alphas 1 the maximum is the brighter channel, so 0.3 and 0.8 give 0.8,
                // stored as 204.
                bytesResult[i] = (byte)
                    (255 * Math.Max((1f - up3) * qa0 + up0, (1f - qa3) * up0 + qa0));

                bytesResult[i + 1] = (byte)
                    (255 * Math.Max((1f - up3) * qa1 + up1, (1f - qa3) * up1 + qa1));

                bytesResult[i + 2] = (byte)
                    (255 * Math.Max((1f - up3) * qa2 + up2, (1f - qa3) * up2 + qa2));

                bytesResult[i + 3] = a;
            }

            return SvgHelper.CreateBitmap(
                bytesResult, imageIn.Width, imageIn.Height);
        }

        #region Enumerations

        /// <summary>
        /// The constructor's parsing never sets Normal; it is the default value and selects the
        /// composite path in Apply.
        /// </summary>
        internal enum BlendMode
        {
            Normal,
            Multiply,
            Screen,
            Darken,
            Lighten
        }

        #endregion

        private BlendMode m_enumMode;
        private string m_strIn2;
    }
}
