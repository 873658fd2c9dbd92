/*
 * Exercises the SVG filter primitives one at a time and through whole documents. Single-primitive
 * tests build each primitive from a standalone element parsed by El, feed it bitmaps built pixel
 * by pixel with Fill, and compare chosen pixels with Near. Document tests go through Paint, which
 * loads SVG text and paints it onto a fresh bitmap. Pixels that no shape or filter reaches are
 * expected to read as transparent, which is why so many checks compare against None. Expected
 * colours are worked from each primitive's formula and mostly allow two units per channel.
 */
namespace NorvoZo.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Text;
    using System.Xml;
    using App.Svg;
    using Xunit;

    public class FilterTests
    {
        private static readonly Color Red = Color.FromArgb(255, 255, 0, 0);
        private static readonly Color Blue = Color.FromArgb(255, 0, 0, 255);
        /// <summary>
        /// Transparent black, expected wherever nothing is drawn; Near compares only its alpha.
        /// </summary>
        private static readonly Color None = Color.FromArgb(0, 0, 0, 0);

        /// <summary>
        /// Wraps the XML in a document of its own, so a primitive can be built from one element
        /// without an enclosing svg or filter.
        /// </summary>
        private static XmlElement El(string xml)
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml(xml);
            return document.DocumentElement;
        }

        /// <summary>
        /// Builds a width by height bitmap and asks the callback for the colour of each pixel by x
        /// and y, rows outer and columns inner.
        /// </summary>
        private static Bitmap Fill(int width, int height, Func<int, int, Color> color)
        {
            Bitmap bitmap = new Bitmap(width, height);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    bitmap.SetPixel(x, y, color(x, y));
            return bitmap;
        }

        /// <summary>
        /// Every channel must be within the tolerance, two by default; when the expected alpha is 0
        /// the RGB channels are skipped, so any fully transparent result matches None.
        /// </summary>
        private static void Near(Color expected, Color actual, int tolerance = 2)
        {
            // A transparent pixel has no colour to compare.
            bool ok = Math.Abs(expected.A - actual.A) <= tolerance && (expected.A == 0 ||
                Math.Abs(expected.R - actual.R) <= tolerance && Math.Abs(expected.G - actual.G) <= tolerance &&
                Math.Abs(expected.B - actual.B) <= tolerance);
            Assert.True(ok, "expected " + expected + ", got " + actual);
        }

        /// <summary>
        /// Paints into the rectangle at the origin with the bitmap's own size; the bitmap is never
        /// cleared, so pixels nothing touches keep alpha 0 and filtered regions can be checked for
        /// emptiness.
        /// </summary>
        private static Bitmap Paint(string svgText, int width, int height)
        {
            SVG svg = new SVG(new MemoryStream(Encoding.UTF8.GetBytes(svgText)));
            Bitmap bitmap = new Bitmap(width, height);
            using (Graphics graphics = Graphics.FromImage(bitmap))
                svg.Paint(graphics, new RectangleF(0, 0, width, height));
            return bitmap;
        }

        [Fact]
        public void FilteredGroupIsPaintedThroughItsPrimitives()
        {
            // A 10 wide red bar moved 10 to the right, then a blurred copy of a blue square
            // spreading past the square's edge.
            Bitmap bitmap = Paint(
                "<svg xmlns='http://www.w3.org/2000/svg' width='60' height='20' viewBox='0 0 60 20'>" +
                "<defs><filter id='f' filterUnits='userSpaceOnUse' x='0' y='0' width='30' height='20'>" +
                "<feOffset dx='10' dy='0'/></filter>" +
                "<filter id='b'><feGaussianBlur stdDeviation='2'/></filter></defs>" +
                "<g filter='url(#f)'><rect x='0' y='0' width='10' height='20' fill='red'/></g>" +
                "<g filter='url(#b)'><rect x='40' y='5' width='10' height='10' fill='blue'/></g></svg>",
                60, 20);

            // Filter f's region is x 0..30 in user space, and dx 10 moves the bar from 0..10 to
            // 10..20: x 5 is left empty, x 15 is red, and x 25 is inside the region but uncovered.
            Near(None, bitmap.GetPixel(5, 10));
            Near(Red, bitmap.GetPixel(15, 10));
            Near(None, bitmap.GetPixel(25, 10));
            // Filter b sets no region, yet the blur still shows at x 39, outside the square at
            // 40..50, so the group's filter region must reach past the shape.
            Assert.True(bitmap.GetPixel(39, 10).A > 0 && bitmap.GetPixel(39, 10).B > 0);
            Assert.True(bitmap.GetPixel(45, 10).A > 200);
            // At the edge, x 40, the blur mixes in transparent neighbours, so it is less opaque
            // than the centre at x 45.
            Assert.True(bitmap.GetPixel(40, 10).A < bitmap.GetPixel(45, 10).A);
        }

        [Fact]
        public void FilteredGroupsKeepTheirExtentOpacityAndBackground()
        {
            // A doctype and a filter with a comment and preserved whitespace among its primitives;
            // a group whose second shape lies left of its first; one at half opacity; one that
            // blends with a background it never enabled, which is transparent black.
            Bitmap bitmap = Paint(
                "<!DOCTYPE svg PUBLIC '-//W3C//DTD SVG 1.1//EN' 'http://www.w3.org/Graphics/SVG/1.1/DTD/svg11.dtd'>" +
                "<svg xmlns='http://www.w3.org/2000/svg' width='100' height='10' viewBox='0 0 100 10'>" +
                "<filter id='o' xml:space='preserve'> <!-- unmoved --> <feOffset dx='0'/> </filter>" +
                "<filter id='b'><feBlend in2='BackgroundImage' mode='multiply'/></filter>" +
                "<g filter='url(#o)'><rect x='40' y='0' width='10' height='10' fill='blue'/>" +
                "<rect x='0' y='0' width='10' height='10' fill='red'/></g>" +
                "<g filter='url(#o)' opacity='0.5'><rect x='60' y='0' width='10' height='10' fill='red'/></g>" +
                "<g filter='url(#b)'><rect x='80' y='0' width='10' height='10' fill='red'/></g></svg>",
                100, 10);

            // The blue rect comes first, yet the red one at 0..10 to its left is still drawn, so
            // the filtered group's extent covers all its children and does not start at the first
            // one.
            Near(Red, bitmap.GetPixel(5, 5));
            Near(Blue, bitmap.GetPixel(45, 5));
            // Half opacity on a filtered group leaves alpha near 128 of 255.
            Assert.InRange(bitmap.GetPixel(65, 5).A, 120, 135);
            // Multiply gives source × (1 − background alpha) + background × (1 − source alpha) +
            // source × background; with a transparent black background every background term is 0,
            // so the red comes through unchanged.
            Near(Red, bitmap.GetPixel(85, 5));
        }

        [Fact]
        public void CompositeOperators()
        {
            // Red on the left half, blue on the top half: quadrants both, red only, blue only,
            // neither.
            Bitmap a = Fill(4, 4, (x, y) => x < 2 ? Red : None);
            Bitmap b = Fill(4, 4, (x, y) => y < 2 ? Blue : None);
            RectangleF bounds = new RectangleF(0, 0, 4, 4);
            var cases = new Dictionary<string, Color[]>
            {
                { "over", new[] { Red, Red, Blue, None } },
                { "in", new[] { Red, None, None, None } },
                { "out", new[] { None, Red, None, None } },
                { "atop", new[] { Red, None, Blue, None } },
                { "xor", new[] { None, Red, Blue, None } },
            };

            foreach (var c in cases)
            {
                // a is the top input and b, named by in2, lies below. over shows red where both
                // are present; in keeps a only where b is; out keeps a only where b is not; atop
                // keeps a where b is and b elsewhere; xor drops the overlap.
                Bitmap r = new FeComposite(El("<feComposite in2='x' operator='" + c.Key + "'/>")).Apply(a, b, bounds, 16);
                Near(c.Value[0], r.GetPixel(0, 0));
                Near(c.Value[1], r.GetPixel(0, 3));
                Near(c.Value[2], r.GetPixel(3, 0));
                Near(c.Value[3], r.GetPixel(3, 3));
            }

            // Arithmetic computes k1·a·b + k2·a + k3·b + k4 on premultiplied channels. Where both
            // are opaque, 0.5 red + 0.5 blue gives alpha 1 and colour 128, 0, 128. Where only red
            // is present, alpha is 0.5 and the unpremultiplied colour stays 255, 0, 0.
            Bitmap arithmetic = new FeComposite(El(
                "<feComposite operator='arithmetic' k1='0' k2='0.5' k3='0.5' k4='0'/>")).Apply(a, b, bounds, 16);
            Near(Color.FromArgb(255, 128, 0, 128), arithmetic.GetPixel(0, 0));
            Near(Color.FromArgb(128, 255, 0, 0), arithmetic.GetPixel(0, 3));

            // k4 alone floods everything; a subregion leaves the rest transparent.
            Bitmap k4 = new FeComposite(El("<feComposite operator='arithmetic' k4='1' width='50%'/>")).Apply(a, b, bounds, 16);
            // k4 = 1 sets every channel to 1, opaque white; width 50% of the 4-pixel bounds keeps
            // it to columns 0 and 1, so column 3 is empty.
            Near(Color.White, k4.GetPixel(1, 3));
            Near(None, k4.GetPixel(3, 3));

            // Compose stacks a over b within the given rectangle, here the top two rows. Red shows
            // where a has it and blue where only b does; row 3 stays empty even though a is red
            // there.
            Bitmap composed = FeComposite.Compose(a, b, 1f, new RectangleF(0, 0, 4, 2));
            Near(Red, composed.GetPixel(0, 0));
            Near(Blue, composed.GetPixel(3, 1));
            Near(None, composed.GetPixel(0, 3));
        }

        [Fact]
        public void BlendModes()
        {
            Color gray = Color.FromArgb(255, 128, 128, 128);
            Color orange = Color.FromArgb(255, 255, 128, 0);
            Bitmap a = Fill(2, 2, (x, y) => gray);
            Bitmap b = Fill(2, 2, (x, y) => orange);
            RectangleF bounds = new RectangleF(0, 0, 2, 2);
            // Gray over orange, both opaque, in 0..255. multiply gives 128·255/255, 128·128/255, 0
            // = 128, 64, 0. screen is a + b − a·b, giving 255, 192, 128. darken takes the minimum,
            // 128, 128, 0, and lighten the maximum, 255, 128, 128. normal shows the top input,
            // gray.
            var cases = new Dictionary<string, Color>
            {
                { "normal", gray },
                { "multiply", Color.FromArgb(255, 128, 64, 0) },
                { "screen", Color.FromArgb(255, 255, 192, 128) },
                { "darken", Color.FromArgb(255, 128, 128, 0) },
                { "lighten", Color.FromArgb(255, 255, 128, 128) },
            };

            // a is the top input and in2 names b; both inputs are uniform, so any pixel would do.
            foreach (var c in cases)
                Near(c.Value, new BlendFilter(El("<feBlend in2='x' mode='" + c.Key + "'/>")).Apply(a, b, bounds, 16).GetPixel(1, 1));
        }

        [Fact]
        public void ColorMatrixTypes()
        {
            Bitmap red = Fill(2, 2, (x, y) => Red);
            RectangleF bounds = new RectangleF(0, 0, 2, 2);
            // Every case starts from opaque red and reads a single pixel.
            Func<string, Color> apply = attributes =>
                new FeColorMatrix(El("<feColorMatrix " + attributes + "/>")).Apply(red, bounds, 16).GetPixel(0, 0);

            // Red and blue swapped, alpha halved.
            Near(Color.FromArgb(128, 0, 0, 255), apply(
                "type='matrix' values='0 0 1 0 0  0 1 0 0 0  1 0 0 0 0  0 0 0 0.5 0'"));
            // saturate 0 leaves only luminance, about 0.213 × 255 = 54 in each channel; saturate 1
            // is the identity.
            Near(Color.FromArgb(255, 54, 54, 54), apply("type='saturate' values='0'"));
            Near(Red, apply("type='saturate' values='1'"));
            Near(Red, apply("type='hueRotate' values='0'"));
            // hueRotate 180 gives the green and blue rows a red weight of 0.213 − cos 180 × 0.213
            // = 0.426, about 109. Red's own weight goes negative and clamps to 0, and the
            // tolerance of 3 allows for rounding.
            Near(Color.FromArgb(255, 0, 109, 109), apply("type='hueRotate' values='180'"), 3);
            // luminanceToAlpha writes the luminance into alpha and zeroes the colour: 0.2125 × 255
            // is about 54.
            Near(Color.FromArgb(54, 0, 0, 0), apply("type='luminanceToAlpha'"));
            // With no type the values are read as a full matrix; three numbers do not make one,
            // and the input passes through.
            Near(Red, apply("values='1 2 3'"));
        }

        [Fact]
        public void ConvolveMatrixEdgeModes()
        {
            // Red rises 10, 20, 30, 40 along a single row, so each output shows which neighbour
            // was read.
            Bitmap row = Fill(4, 1, (x, y) => Color.FromArgb(255, 10 * (x + 1), 0, 0));
            RectangleF bounds = new RectangleF(0, 0, 4, 1);
            Func<string, Bitmap> apply = edgeMode => new FeConvolveMatrix(El(
                "<feConvolveMatrix order='3 1' kernelMatrix='1 0 0' edgeMode='" + edgeMode + "'/>")).Apply(row, bounds, 16);

            // The kernel is turned half round, so '1 0 0' reads the right-hand neighbour.
            Near(Color.FromArgb(255, 20, 0, 0), apply("duplicate").GetPixel(0, 0));
            // At x 3 the right neighbour lies outside. duplicate repeats the edge value 40, wrap
            // takes x 0's 10, and none reads transparent black, which leaves the pixel empty.
            Near(Color.FromArgb(255, 40, 0, 0), apply("duplicate").GetPixel(3, 0));
            Near(Color.FromArgb(255, 10, 0, 0), apply("wrap").GetPixel(3, 0));
            Near(None, apply("none").GetPixel(3, 0));

            // A mean with divisor and bias; preserveAlpha keeps the alpha of a half-transparent
            // pixel.
            Bitmap mean = new FeConvolveMatrix(El(
                "<feConvolveMatrix order='3 1' kernelMatrix='1 1 1' divisor='3' bias='0.1'/>")).Apply(row, bounds, 16);
            // At x 1 the mean of 10, 20 and 30 is 20; bias 0.1 adds 25.5 to each channel, giving
            // 46 red and 26 green and blue.
            Near(Color.FromArgb(255, 46, 26, 26), mean.GetPixel(1, 0));
            // Half-transparent reds 0, 30, 60; with no divisor the kernel sum 3 divides, so x 1
            // averages back to 30 and preserveAlpha keeps alpha 128.
            Bitmap half = Fill(3, 1, (x, y) => Color.FromArgb(128, 30 * x, 0, 0));
            Near(Color.FromArgb(128, 30, 0, 0), new FeConvolveMatrix(El(
                "<feConvolveMatrix order='3 1' kernelMatrix='1 1 1' preserveAlpha='true'/>")).Apply(half, bounds, 16).GetPixel(1, 0), 3);

            // A kernel that does not match its order passes the input through.
            Near(Color.FromArgb(255, 20, 0, 0), new FeConvolveMatrix(El(
                "<feConvolveMatrix order='3' kernelMatrix='1 0 0'/>")).Apply(row, bounds, 16).GetPixel(1, 0));
        }

        [Fact]
        public void LightingOnFlatAndSlopedSurfaces()
        {
            Bitmap flat = Fill(10, 10, (x, y) => Color.Black);
            // Alpha serves as the height map. flat has constant alpha, so every normal points
            // straight up; slope gains 25 alpha per column, rising towards larger x.
            Bitmap slope = Fill(10, 10, (x, y) => Color.FromArgb(x * 25, 0, 0, 0));
            RectangleF bounds = new RectangleF(0, 0, 10, 10);
            // Only pixel 5, 5 is read, away from the borders; the third Apply argument is an
            // offset that moves the light along with the drawing.
            Func<string, Bitmap, Color> apply = (xml, input) =>
                new FeLighting(El(xml), El(xml).Name).Apply(input, bounds, PointF.Empty, 16).GetPixel(5, 5);

            // Flat: N = (0, 0, 1), so diffuse light is kd * sin(elevation) * colour.
            Near(Color.White, apply("<feDiffuseLighting><feDistantLight elevation='90'/></feDiffuseLighting>", flat));
            // Elevation 30 gives sin 30 = 0.5, so red's 255 becomes about 128; azimuth makes no
            // difference on a flat surface.
            Near(Color.FromArgb(255, 128, 0, 0), apply(
                "<feDiffuseLighting lighting-color='red'><feDistantLight azimuth='45' elevation='30'/></feDiffuseLighting>", flat));
            // The light and the eye are both straight up, so the half vector is (0, 0, 1). N·H is
            // then 1, and any exponent still gives full white.
            Near(Color.White, apply(
                "<feSpecularLighting specularExponent='20'><feDistantLight elevation='90'/></feSpecularLighting>", flat));

            // The slope rises to the right, so it faces a light from the left (azimuth 180).
            string tilted = "<feDiffuseLighting surfaceScale='5'><feDistantLight azimuth='{0}' elevation='45'/></feDiffuseLighting>";
            // Azimuth 0 puts the light towards +x, away from a surface whose normal tilts towards
            // −x, so it stays dim; azimuth 180 faces the surface and is bright.
            Color fromRight = apply(string.Format(tilted, 0), slope);
            Color fromLeft = apply(string.Format(tilted, 180), slope);
            Assert.True(fromRight.R < 40 && fromLeft.R > 240, fromRight + " / " + fromLeft);

            // A point light straight above a pixel lights it fully, its neighbours less; a spot
            // aimed away leaves it dark. offset moves the light with the drawing.
            Near(Color.White, apply("<feDiffuseLighting><fePointLight x='5' y='5' z='10'/></feDiffuseLighting>", flat));
            Color moved = new FeLighting(El("<feDiffuseLighting><fePointLight x='0' y='0' z='10'/></feDiffuseLighting>"),
                "feDiffuseLighting").Apply(flat, bounds, new PointF(5, 5), 16).GetPixel(5, 5);
            Near(Color.White, moved);
            // The spot sits straight above the pixel and aims along +x, so the pixel lies about 90
            // degrees off its axis, outside the 30 degree cone, and gets no light.
            Near(Color.Black, apply("<feDiffuseLighting><feSpotLight x='5' y='5' z='10' pointsAtX='100' pointsAtZ='10' " +
                "limitingConeAngle='30'/></feDiffuseLighting>", flat));
        }

        [Fact]
        public void TurbulenceStaysInRangeAndFollowsItsSeed()
        {
            Bitmap input = new Bitmap(32, 32);
            RectangleF bounds = new RectangleF(0, 0, 32, 32);
            Func<string, Bitmap> apply = attributes =>
                new FeTurbulence(El("<feTurbulence " + attributes + "/>")).Apply(input, bounds, 16);

            // Two runs with seed 1 must match pixel for pixel; seed 2 must change almost every
            // pixel.
            Bitmap one = apply("type='fractalNoise' baseFrequency='0.1' numOctaves='3' seed='1'");
            Bitmap again = apply("type='fractalNoise' baseFrequency='0.1' numOctaves='3' seed='1'");
            Bitmap two = apply("type='fractalNoise' baseFrequency='0.1' numOctaves='3' seed='2'");

            // Only alpha is gathered for the range and the mean.
            int differ = 0, min = 255, max = 0;
            long sum = 0;
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    Color c = one.GetPixel(x, y);
                    Assert.Equal(c, again.GetPixel(x, y));
                    if (c != two.GetPixel(x, y))
                        differ++;
                    min = Math.Min(min, c.A);
                    max = Math.Max(max, c.A);
                    sum += c.A;
                }
            }

            // Fractal noise centres on one half and does not fill the range to its ends.
            Assert.True(differ > 900, "differ " + differ);
            // More than 900 of the 1024 pixels must differ between seeds, and alpha must stay
            // strictly between 0 and 255 while still spreading by more than 60.
            Assert.True(min > 0 && max < 255 && max - min > 60, min + ".." + max);
            // The mean alpha is the sum over 32 × 32 = 1024 pixels; it must land between 100 and
            // 155, near the middle of 0..255.
            Assert.InRange(sum / 1024, 100, 155);

            // Turbulence is zero at lattice points, so frequency 0 gives nothing.
            Near(None, apply("baseFrequency='0'").GetPixel(7, 7));
            // Separate x and y frequencies with stitchTiles still yield noise with some alpha at
            // 10, 10.
            Assert.True(apply("baseFrequency='0.05 0.2' stitchTiles='stitch'").GetPixel(10, 10).A > 0);
        }

        [Fact]
        public void BlurSpreads()
        {
            // A 5 by 5 blue square at 8..12, centred on 10, 10 of a 21 by 21 field, so pixels
            // mirrored about the centre can be compared.
            Bitmap square = Fill(21, 21, (x, y) => x >= 8 && x <= 12 && y >= 8 && y <= 12 ? Blue : None);
            RectangleF bounds = new RectangleF(0, 0, 21, 21);
            Bitmap blurred = new FeGaussianBlur(El("<feGaussianBlur stdDeviation='2'/>")).Apply(square, 1f, bounds, false);

            // Deviation 2 reaches x 5, three pixels out, with alpha still rising towards the
            // square. The centre loses some alpha to the spread but keeps more than 120.
            Assert.True(blurred.GetPixel(5, 10).A > 0 && blurred.GetPixel(5, 10).A < blurred.GetPixel(7, 10).A);
            Assert.True(blurred.GetPixel(10, 10).A < 255 && blurred.GetPixel(10, 10).A > 120);
            // Pixels at equal distances either side of the centre must match exactly, both across
            // and down.
            Assert.Equal(blurred.GetPixel(6, 10).A, blurred.GetPixel(14, 10).A);
            Assert.Equal(blurred.GetPixel(10, 6).A, blurred.GetPixel(10, 14).A);
            // Forcing alpha to 255 exposes the colour: at the square's edge it is still pure blue,
            // so the transparent surroundings do not darken it.
            Near(Blue, Color.FromArgb(255, blurred.GetPixel(7, 10)));
            Near(None, blurred.GetPixel(0, 0));

            // Two deviations (x only), the scale, alpha only and a subregion.
            Bitmap across = new FeGaussianBlur(El("<feGaussianBlur stdDeviation='1 0' width='50%'/>")).Apply(square, 3f, bounds, true);
            Assert.True(across.GetPixel(6, 10).A > 0);
            Near(None, across.GetPixel(10, 6));
            Assert.Equal(0, across.GetPixel(8, 10).B);
            Near(None, across.GetPixel(12, 10));
        }

        [Fact]
        public void OffsetMoves()
        {
            // dx 2, dy 3 move the dot from 1, 1 to 3, 4; dx −2 pushes it off the left edge,
            // leaving 1, 1 empty.
            Bitmap dot = Fill(5, 5, (x, y) => x == 1 && y == 1 ? Red : None);
            Bitmap moved = new FeOffset(El("<feOffset dx='2' dy='3'/>")).Apply(dot);
            Near(Red, moved.GetPixel(3, 4));
            Near(None, moved.GetPixel(1, 1));
            Near(None, new FeOffset(El("<feOffset dx='-2'/>")).Apply(dot).GetPixel(1, 1));
        }

        [Fact]
        public void FloodFillsItsSubregion()
        {
            Bitmap input = new Bitmap(4, 4);
            // flood-opacity read from style gives alpha near 128; height 50% of 4 keeps the fill
            // to rows 0 and 1.
            Bitmap flood = new FeFlood(El("<feFlood flood-color='blue' style='flood-opacity: 0.5' height='50%'/>"))
                .Apply(input, new RectangleF(0, 0, 4, 4), 16);
            Near(Color.FromArgb(128, 0, 0, 255), flood.GetPixel(1, 1));
            Near(None, flood.GetPixel(1, 3));
            // With no attributes the flood is opaque black over the whole region.
            Near(Color.Black, new FeFlood(El("<feFlood/>")).Apply(input, new RectangleF(0, 0, 4, 4), 16).GetPixel(0, 0));

            // Percentage x and y take their share of the bounds' width and height.
            Bitmap corner = new FeFlood(El("<feFlood x='50%' y='50%'/>")).Apply(input, new RectangleF(0, 0, 4, 4), 16);
            Near(None, corner.GetPixel(1, 3));
            Near(None, corner.GetPixel(3, 1));
            Near(Color.Black, corner.GetPixel(3, 3));
        }

        [Fact]
        public void MergeLaysInputsInOrder()
        {
            var results = new Dictionary<string, Bitmap>
            {
                { "SourceGraphic", Fill(4, 4, (x, y) => x < 2 ? Red : None) },
                { "back", Fill(4, 4, (x, y) => Blue) },
            };
            // Nodes are drawn in order, each over the last. Blue back goes first, the unknown name
            // missing adds nothing, and SourceAlpha goes on top; it comes from SourceGraphic as
            // black with its alpha, so the red half turns black and the rest stays blue.
            Bitmap merged = new FeMerge(El("<feMerge><feMergeNode in='back'/><feMergeNode in='missing'/>" +
                "<feMergeNode in='SourceAlpha'/></feMerge>")).Apply(results, new RectangleF(0, 0, 4, 4), 16);

            Near(Color.Black, merged.GetPixel(0, 0));
            Near(Blue, merged.GetPixel(3, 0));
            // Deriving SourceAlpha stores it in the shared results dictionary.
            Assert.True(results.ContainsKey("SourceAlpha"));
        }
    }
}
