/*
 * Generates noise images for the feTurbulence filter primitive. The constructor reads the
 * attributes and then calls Init, which fills the lattice and gradient tables from the seed. Apply
 * reads those tables, never writes them, and only the input's size is used. For each pixel in the
 * subregion and for each channel, Apply asks Turbulence for a sum of octaves of Noise2, with
 * optional stitch data. It then clamps the values and stores them premultiplied in a new bitmap.
 */
namespace App.Svg
{
    #region Used Namespaces
    using System;
    using System.Drawing;
    using System.Xml;
    #endregion

    /// <summary>
    /// The feTurbulence primitive: Perlin noise by the reference algorithm of the SVG 1.1 filter
    /// chapter, one noise per channel (R, G, B, A), as turbulence (sum of absolute octaves) or
    /// fractalNoise (sum of signed octaves, mapped from -1..1 to 0..1). The input only sizes the
    /// result.
    /// </summary>
    internal class FeTurbulence : NorvoZo.FilterPrimitive
    {
        internal FeTurbulence(XmlElement node)
            : base(node)
        {
            m_strName = "feTurbulence";

            // baseFrequency: one number for both directions or two (x then y); negative is an
            // error, taken as 0.
            float[] frequency = FeComposite.ParseNumbers(node.GetAttribute("baseFrequency"));
            m_dBaseFreqX = frequency.Length > 0 ? Math.Max(0, frequency[0]) : 0;
            // A single number serves both directions, so "0.05" gives 0.05 for y as well.
            m_dBaseFreqY = frequency.Length > 1 ? Math.Max(0, frequency[1]) : m_dBaseFreqX;

            // The number is truncated; zero or a negative count leaves the octave loop empty, so
            // the sum is 0.
            m_iNumOctaves = (int)FeComposite.ParseNumber(node.GetAttribute("numOctaves"), 1);

            // The seed is truncated towards zero before it is handed to the generator.
            m_iSeed = (int)FeComposite.ParseNumber(node.GetAttribute("seed"), 0);

            m_bStitch = node.GetAttribute("stitchTiles") == "stitch";
            m_bFractalSum = node.GetAttribute("type") == "fractalNoise";

            // Must follow the seed parsing, since the tables depend only on the seed and are built
            // once per element.
            Init(m_iSeed);
        }

        /// <summary>
        /// Fills the subregion (the stitching tile as well) with noise at each pixel's
        /// coordinates.
        /// </summary>
        internal Bitmap Apply(Bitmap imageIn, RectangleF filterPathBounds, float fontSize)
        {
            int width = imageIn.Width;
            int height = imageIn.Height;
            byte[] bytesResult = new byte[width * height * 4];
            RectangleF region = ToClipBounds(filterPathBounds, fontSize);
            // Pixels outside this rectangle stay zero, that is, transparent black.
            Rectangle rc = FeComposite.ToPixelRect(region, width, height);

            double[] point = new double[2];
            double[] rgba = new double[4];

            for (int y = rc.Top; y < rc.Bottom; y++)
            {
                for (int x = rc.Left; x < rc.Right; x++)
                {
                    // Noise is sampled at integer pixel coordinates, not at pixel centres.
                    point[0] = x;
                    point[1] = y;

                    for (int c = 0; c < 4; c++)
                    {
                        double sum = Turbulence(c, point, region.X, region.Y, region.Width, region.Height);
                        // The fractal sum lies roughly in -1..1; for example, -0.2 maps to 0.4
                        // before clamping.
                        double value = m_bFractalSum ? (sum + 1) / 2 : sum;
                        rgba[c] = Math.Max(0, Math.Min(1, value));
                    }

                    // The noise is unpremultiplied RGBA; stored premultiplied BGRA.
                    int i = (y * width + x) * 4;
                    // Premultiplying, for example, red 1 with alpha 0.5 gives 1 * 0.5 * 255 + 0.5,
                    // truncated to 128.
                    bytesResult[i] = (byte)(rgba[2] * rgba[3] * 255 + 0.5);
                    bytesResult[i + 1] = (byte)(rgba[1] * rgba[3] * 255 + 0.5);
                    bytesResult[i + 2] = (byte)(rgba[0] * rgba[3] * 255 + 0.5);
                    bytesResult[i + 3] = (byte)(rgba[3] * 255 + 0.5);
                }
            }

            return SvgHelper.CreateBitmap(bytesResult, width, height);
        }

        #region Reference Algorithm

        private const int BSize = 0x100;
        private const int BM = 0xff;
        private const int PerlinN = 0x1000;
        private const int RandM = 2147483647;
        private const int RandA = 16807;
        private const int RandQ = 127773;
        private const int RandR = 2836;

        private static int SetupSeed(int seed)
        {
            // Non-positive seeds become positive; 0 gives 1, and -5 gives 6.
            if (seed <= 0)
                seed = -(seed % (RandM - 1)) + 1;
            // This applies only when seed is int.MaxValue, which would otherwise equal RandM.
            if (seed > RandM - 1)
                seed = RandM - 1;
            return seed;
        }

        private static int Random(int seed)
        {
            // Each product stays within int range: seed % RandQ is below 127773, and 127773 *
            // 16807 is below 2^31. The result is always positive after the correction below.
            int result = RandA * (seed % RandQ) - RandR * (seed / RandQ);
            if (result <= 0)
                result += RandM;
            return result;
        }

        private void Init(int seed)
        {
            int i, j, k;
            seed = SetupSeed(seed);

            for (k = 0; k < 4; k++)
            {
                for (i = 0; i < BSize; i++)
                {
                    m_aiLatticeSelector[i] = i;
                    for (j = 0; j < 2; j++)
                        m_adGradient[k, i, j] = (double)(((seed = Random(seed)) % (BSize + BSize)) - BSize) / BSize;

                    double s = Math.Sqrt(m_adGradient[k, i, 0] * m_adGradient[k, i, 0] +
                        m_adGradient[k, i, 1] * m_adGradient[k, i, 1]);

                    // A zero vector (both draws at BSize) stays zero instead of becoming NaN.
                    if (s > 0)
                    {
                        m_adGradient[k, i, 0] /= s;
                        m_adGradient[k, i, 1] /= s;
                    }
                }
            }

            // Swaps each slot with one chosen by the generator, so the first 256 entries stay a
            // permutation of 0..255.
            for (i = BSize - 1; i > 0; i--)
            {
                k = m_aiLatticeSelector[i];
                j = (seed = Random(seed)) % BSize;
                m_aiLatticeSelector[i] = m_aiLatticeSelector[j];
                m_aiLatticeSelector[j] = k;
            }

            // Repeating the first 258 entries lets lookups such as selector[i + by0] reach index
            // 510 without wrapping.
            for (i = 0; i < BSize + 2; i++)
            {
                m_aiLatticeSelector[BSize + i] = m_aiLatticeSelector[i];
                for (k = 0; k < 4; k++)
                    for (j = 0; j < 2; j++)
                        m_adGradient[k, BSize + i, j] = m_adGradient[k, i, j];
            }
        }

        private static double SCurve(double t)
        {
            return t * t * (3.0 - 2.0 * t);
        }

        private static double Lerp(double t, double a, double b)
        {
            return a + t * (b - a);
        }

        private double Noise2(int channel, double vecX, double vecY, StitchInfo stitch)
        {
            // Adding PerlinN keeps t positive for inputs down to -4096, so the int cast floors.
            // For vecX = 2.3: t = 4098.3, bx0 = 2, bx1 = 3, rx0 = 0.3, rx1 = -0.7.
            double t = vecX + PerlinN;
            int bx0 = ((int)t) & BM;
            int bx1 = (bx0 + 1) & BM;
            double rx0 = t - (int)t;
            double rx1 = rx0 - 1.0;

            t = vecY + PerlinN;
            int by0 = ((int)t) & BM;
            int by1 = (by0 + 1) & BM;
            double ry0 = t - (int)t;
            double ry1 = ry0 - 1.0;

            // When stitching, the lattice points wrap at the tile's far edges.
            if (stitch != null)
            {
                if (bx0 >= stitch.WrapX)
                    bx0 -= stitch.Width;
                if (bx1 >= stitch.WrapX)
                    bx1 -= stitch.Width;
                if (by0 >= stitch.WrapY)
                    by0 -= stitch.Height;
                if (by1 >= stitch.WrapY)
                    by1 -= stitch.Height;
            }

            // Masking keeps every lattice index in 0..255.
            bx0 &= BM;
            bx1 &= BM;
            by0 &= BM;
            by1 &= BM;

            // Two table lookups hash the corner (x, y) to a gradient index for each of the four
            // cell corners.
            int i = m_aiLatticeSelector[bx0];
            int j = m_aiLatticeSelector[bx1];
            int b00 = m_aiLatticeSelector[i + by0];
            int b10 = m_aiLatticeSelector[j + by0];
            int b01 = m_aiLatticeSelector[i + by1];
            int b11 = m_aiLatticeSelector[j + by1];

            // The S-curve gives weights that are smooth at the cell edges for the bilinear blend
            // below.
            double sx = SCurve(rx0);
            double sy = SCurve(ry0);

            // Each corner contributes the dot product of its gradient with the offset from that
            // corner. At a lattice point rx0 = ry0 = 0, so the noise there is 0.
            double u = rx0 * m_adGradient[channel, b00, 0] + ry0 * m_adGradient[channel, b00, 1];
            double v = rx1 * m_adGradient[channel, b10, 0] + ry0 * m_adGradient[channel, b10, 1];
            double a = Lerp(sx, u, v);

            u = rx0 * m_adGradient[channel, b01, 0] + ry1 * m_adGradient[channel, b01, 1];
            v = rx1 * m_adGradient[channel, b11, 0] + ry1 * m_adGradient[channel, b11, 1];
            double b = Lerp(sx, u, v);

            return Lerp(sy, a, b);
        }

        private double Turbulence(int channel, double[] point,
            double tileX, double tileY, double tileWidth, double tileHeight)
        {
            double baseFreqX = m_dBaseFreqX;
            double baseFreqY = m_dBaseFreqY;
            StitchInfo stitch = null;

            if (m_bStitch && tileWidth > 0 && tileHeight > 0)
            {
                // The frequencies are adjusted so that the tile borders are continuous.
                if (baseFreqX != 0.0)
                {
                    // The frequency moves to the nearer value that fits a whole number of cycles
                    // into the tile. For width 100 and frequency 0.025: lo = 0.02, hi = 0.03, and
                    // 1.25 < 1.2 is false, so 0.03 is used. If lo is 0, the division gives
                    // infinity and hi is chosen.
                    double lo = Math.Floor(tileWidth * baseFreqX) / tileWidth;
                    double hi = Math.Ceiling(tileWidth * baseFreqX) / tileWidth;
                    baseFreqX = baseFreqX / lo < hi / baseFreqX ? lo : hi;
                }

                if (baseFreqY != 0.0)
                {
                    double lo = Math.Floor(tileHeight * baseFreqY) / tileHeight;
                    double hi = Math.Ceiling(tileHeight * baseFreqY) / tileHeight;
                    baseFreqY = baseFreqY / lo < hi / baseFreqY ? lo : hi;
                }

                stitch = new StitchInfo();
                // The rounded cycle count; 100 * 0.03 gives 3.
                stitch.Width = (int)(tileWidth * baseFreqX + 0.5);
                stitch.WrapX = (int)(tileX * baseFreqX + PerlinN + stitch.Width);
                stitch.Height = (int)(tileHeight * baseFreqY + 0.5);
                stitch.WrapY = (int)(tileY * baseFreqY + PerlinN + stitch.Height);
            }

            double sum = 0;
            double vecX = point[0] * baseFreqX;
            double vecY = point[1] * baseFreqY;
            double ratio = 1;

            // Each octave doubles the frequency and halves the weight, so the weights run 1, 1/2,
            // 1/4, and so on.
            for (int octave = 0; octave < m_iNumOctaves; octave++)
            {
                double noise = Noise2(channel, vecX, vecY, stitch);
                // Turbulence adds absolute values, which keeps the sum non-negative.
                sum += (m_bFractalSum ? noise : Math.Abs(noise)) / ratio;

                vecX *= 2;
                vecY *= 2;
                ratio *= 2;

                if (stitch != null)
                {
                    // Subtracting PerlinN before doubling and adding it after comes to
                    // subtracting it once.
                    stitch.Width *= 2;
                    stitch.WrapX = 2 * stitch.WrapX - PerlinN;
                    stitch.Height *= 2;
                    stitch.WrapY = 2 * stitch.WrapY - PerlinN;
                }
            }

            return sum;
        }

        /// <summary>
        /// The tile's lattice size and where the lattice wraps, per octave.
        /// </summary>
        private class StitchInfo
        {
            internal int Width;
            internal int Height;
            internal int WrapX;
            internal int WrapY;
        }

        #endregion

        private double m_dBaseFreqX;
        private double m_dBaseFreqY;
        private int m_iNumOctaves;
        private int m_iSeed;
        private bool m_bStitch;
        private bool m_bFractalSum;
        /// <summary>
        /// 2 * 256 + 2 entries: the permutation plus its repeated copy.
        /// </summary>
        private int[] m_aiLatticeSelector = new int[BSize + BSize + 2];
        /// <summary>
        /// Per channel and lattice index, a unit gradient (x, y), or zero; laid out like the
        /// selector table.
        /// </summary>
        private double[,,] m_adGradient = new double[4, BSize + BSize + 2, 2];
    }
}
