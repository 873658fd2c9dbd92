namespace App.Svg
{
    #region Used Namespaces
    using System;
    using System.Drawing;
    using System.Xml;
    #endregion

    /// <summary>
    /// The feDiffuseLighting and feSpecularLighting primitives: the input's alpha is a height map
    /// (surfaceScale * A), lit by a distant, point or spot light with lighting-color, by the
    /// formulas and Sobel normals of the SVG 1.1 filter chapter.
    /// </summary>
    internal class FeLighting : NorvoZo.FilterPrimitive
    {
        internal FeLighting(XmlElement node, string name)
            : base(node)
        {
            m_strName = name;
            m_bSpecular = name == "feSpecularLighting";

            m_fSurfaceScale = FeComposite.ParseNumber(node.GetAttribute("surfaceScale"), 1f);
            m_fDiffuseConstant = FeComposite.ParseNumber(node.GetAttribute("diffuseConstant"), 1f);
            m_fSpecularConstant = FeComposite.ParseNumber(node.GetAttribute("specularConstant"), 1f);
            m_fSpecularExponent = FeComposite.ParseNumber(node.GetAttribute("specularExponent"), 1f);

            // lighting-color defaults to white; a colour that cannot be read gives no light.
            string color = FeComposite.GetProperty(node, "lighting-color");
            Color? parsed = string.IsNullOrEmpty(color) ? Color.White : StyleParser.ParseColor(color);
            m_clrLight = parsed ?? Color.Black;

            foreach (XmlNode child in node.ChildNodes)
            {
                XmlElement light = child as XmlElement;
                if (light == null)
                    continue;

                if (light.LocalName == "feDistantLight")
                {
                    m_enumLight = LightType.Distant;
                    m_fAzimuth = FeComposite.ParseNumber(light.GetAttribute("azimuth"), 0);
                    m_fElevation = FeComposite.ParseNumber(light.GetAttribute("elevation"), 0);
                }
                else if (light.LocalName == "fePointLight" || light.LocalName == "feSpotLight")
                {
                    m_enumLight = light.LocalName == "fePointLight" ? LightType.Point : LightType.Spot;
                    m_fX = FeComposite.ParseNumber(light.GetAttribute("x"), 0);
                    m_fY = FeComposite.ParseNumber(light.GetAttribute("y"), 0);
                    m_fZ = FeComposite.ParseNumber(light.GetAttribute("z"), 0);
                    m_fPointsAtX = FeComposite.ParseNumber(light.GetAttribute("pointsAtX"), 0);
                    m_fPointsAtY = FeComposite.ParseNumber(light.GetAttribute("pointsAtY"), 0);
                    m_fPointsAtZ = FeComposite.ParseNumber(light.GetAttribute("pointsAtZ"), 0);
                    m_fSpotExponent = FeComposite.ParseNumber(light.GetAttribute("specularExponent"), 1f);

                    // Without limitingConeAngle the spot has no cone.
                    string cone = light.GetAttribute("limitingConeAngle");
                    m_fConeCos = string.IsNullOrEmpty(cone) ? -2f :
                        (float)Math.Cos(Math.Abs(FeComposite.ParseNumber(cone, 90f)) * Math.PI / 180.0);
                }
                else
                {
                    continue;
                }

                // The first light source counts.
                break;
            }
        }

        /// <summary>
        /// Lights the input's alpha surface inside the subregion. offset (how far the group's
        /// transforms moved its drawing) moves point and spot lights with it.
        /// </summary>
        internal Bitmap Apply(Bitmap imageIn, RectangleF filterPathBounds, PointF offset, float fontSize)
        {
            int width = imageIn.Width;
            int height = imageIn.Height;
            byte[] bytesIn = SvgHelper.GetPixelBytes(imageIn);
            byte[] bytesResult = new byte[bytesIn.Length];
            Rectangle rc = FeComposite.ToPixelRect(
                ToClipBounds(filterPathBounds, fontSize), width, height);

            float[] alpha = new float[width * height];
            for (int i = 0; i < alpha.Length; i++)
                alpha[i] = bytesIn[i * 4 + 3] / 255f;

            double lightX = m_fX + offset.X;
            double lightY = m_fY + offset.Y;

            // The spot's axis, from the light to the point it aims at.
            double[] s = Normalize(m_fPointsAtX - m_fX, m_fPointsAtY - m_fY, m_fPointsAtZ - m_fZ);

            double[] l = null;
            if (m_enumLight == LightType.Distant)
            {
                double az = m_fAzimuth * Math.PI / 180.0;
                double el = m_fElevation * Math.PI / 180.0;
                l = new double[] { Math.Cos(az) * Math.Cos(el), Math.Sin(az) * Math.Cos(el), Math.Sin(el) };
            }

            double[] light = new double[3];

            for (int y = rc.Top; y < rc.Bottom; y++)
            {
                for (int x = rc.Left; x < rc.Right; x++)
                {
                    double[] n = Normal(alpha, x, y, width, height);
                    double spot = 1;

                    if (m_enumLight != LightType.Distant)
                    {
                        l = Normalize(lightX - x, lightY - y, m_fZ - m_fSurfaceScale * alpha[y * width + x]);

                        if (m_enumLight == LightType.Spot)
                        {
                            double minusLDotS = -(l[0] * s[0] + l[1] * s[1] + l[2] * s[2]);
                            spot = minusLDotS <= 0 || minusLDotS < m_fConeCos ? 0 :
                                Math.Pow(minusLDotS, m_fSpotExponent);
                        }
                    }

                    light[0] = m_clrLight.R / 255.0 * spot;
                    light[1] = m_clrLight.G / 255.0 * spot;
                    light[2] = m_clrLight.B / 255.0 * spot;

                    double factor;
                    if (m_bSpecular)
                    {
                        // The eye looks down the z axis: the halfway vector is L + (0, 0, 1).
                        double[] h = Normalize(l[0], l[1], l[2] + 1);
                        double nDotH = n[0] * h[0] + n[1] * h[1] + n[2] * h[2];
                        factor = nDotH <= 0 ? 0 : m_fSpecularConstant * Math.Pow(nDotH, m_fSpecularExponent);
                    }
                    else
                    {
                        factor = m_fDiffuseConstant * (n[0] * l[0] + n[1] * l[1] + n[2] * l[2]);
                    }

                    int j = (y * width + x) * 4;
                    double max = 0;
                    for (int c = 0; c < 3; c++)
                    {
                        double value = Math.Max(0, Math.Min(1, factor * light[c]));
                        max = Math.Max(max, value);
                        bytesResult[j + 2 - c] = (byte)(value * 255 + 0.5);
                    }

                    // Diffuse light is opaque; specular light's alpha is its brightest channel, so
                    // the colour is already premultiplied.
                    bytesResult[j + 3] = m_bSpecular ? (byte)(max * 255 + 0.5) : (byte)255;
                }
            }

            return SvgHelper.CreateBitmap(bytesResult, width, height);
        }

        /// <summary>
        /// The unit surface normal at a pixel: the Sobel gradients of the spec, which at the
        /// image's edges and corners use only the neighbours there are, with the factors the spec
        /// gives them (2 / (sum of row weights * span of the difference)).
        /// </summary>
        private double[] Normal(float[] alpha, int x, int y, int width, int height)
        {
            int left = x > 0 ? x - 1 : x;
            int right = x < width - 1 ? x + 1 : x;
            int top = y > 0 ? y - 1 : y;
            int bottom = y < height - 1 ? y + 1 : y;

            double gx = 0, wx = 0, gy = 0, wy = 0;

            for (int row = top; row <= bottom; row++)
            {
                int weight = row == y ? 2 : 1;
                gx += weight * (alpha[row * width + right] - alpha[row * width + left]);
                wx += weight;
            }

            for (int column = left; column <= right; column++)
            {
                int weight = column == x ? 2 : 1;
                gy += weight * (alpha[bottom * width + column] - alpha[top * width + column]);
                wy += weight;
            }

            double nx = right > left ? -m_fSurfaceScale * 2.0 / (wx * (right - left)) * gx : 0;
            double ny = bottom > top ? -m_fSurfaceScale * 2.0 / (wy * (bottom - top)) * gy : 0;

            return Normalize(nx, ny, 1);
        }

        private static double[] Normalize(double x, double y, double z)
        {
            double length = Math.Sqrt(x * x + y * y + z * z);
            return length > 0 ? new double[] { x / length, y / length, z / length } : new double[] { 0, 0, 0 };
        }

        #region Enumerations

        /// <summary>
        /// Distant comes first, as the light of a primitive without a light source child (which
        /// is then lit from the horizon at azimuth 0).
        /// </summary>
        internal enum LightType
        {
            Distant,
            Point,
            Spot
        }

        #endregion

        private bool m_bSpecular;
        private float m_fSurfaceScale;
        private float m_fDiffuseConstant;
        private float m_fSpecularConstant;
        private float m_fSpecularExponent;
        private Color m_clrLight;
        private LightType m_enumLight;
        private float m_fAzimuth;
        private float m_fElevation;
        private float m_fX;
        private float m_fY;
        private float m_fZ;
        private float m_fPointsAtX;
        private float m_fPointsAtY;
        private float m_fPointsAtZ;
        private float m_fSpotExponent;
        private float m_fConeCos;
    }
}
