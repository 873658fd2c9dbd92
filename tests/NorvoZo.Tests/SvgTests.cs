/*
 * Checks how SVG sizes its drawing for a viewport, both with RectangleF and with integer arrays,
 * and that painting through a Graphics and through a device context gives the same pixels. It also
 * covers StyleParser and SvgHelper on colours, lengths, dash patterns and alpha, and
 * ViewBoxTransform on scale, translation and clipping. Documents are built from inline text by
 * Load; Bounds sets FitToCanvas before asking for bounds, because that flag changes the result.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text;
using App.Svg;
using Xunit;

namespace NorvoZo.Tests
{
	public class SvgTests
	{
		static SVG Load(string svg)
		{
			return new SVG(new MemoryStream(Encoding.UTF8.GetBytes(svg)));
		}

		/// <summary>
		/// Builds an empty svg root with the given attributes and returns its bounds inside a
		/// canvas at the origin, 400 by 300 unless stated otherwise.
		/// </summary>
		static RectangleF Bounds(string attributes, bool fit, float width = 400, float height = 300)
		{
			SVG svg = Load("<svg xmlns=\"http://www.w3.org/2000/svg\" " + attributes + "/>");
			svg.FitToCanvas = fit;
			return svg.GetBounds(new RectangleF(0, 0, width, height));
		}

		[Fact]
		public void GetBoundsSizesForTheViewport()
		{
			// Both sizes: fitted by min(400/200, 300/100) = 2 and centred; unfitted at the origin.
			Assert.Equal(new RectangleF(0, 50, 400, 200), Bounds("width=\"200\" height=\"100\"", true));
			Assert.Equal(new RectangleF(0, 0, 200, 100), Bounds("width=\"200\" height=\"100\"", false));
			// Absolute units convert at 96 pixels per inch, so 1in is 96 and 0.5in is 48.
			Assert.Equal(new RectangleF(0, 0, 96, 48), Bounds("width=\"1in\" height=\"0.5in\"", false));

			// A viewBox alone: fitted by 4, or kept at its size and centred.
			Assert.Equal(new RectangleF(0, 50, 400, 200), Bounds("viewBox=\"0 0 100 50\"", true));
			// Unfitted, the 100 by 50 viewBox keeps its size and is centred: (400 − 100) / 2 = 150
			// and (300 − 50) / 2 = 125.
			Assert.Equal(new RectangleF(150, 125, 100, 50), Bounds("viewBox=\"0 0 100 50\"", false));

			// A height with a viewBox gives the width from the viewBox proportions; that axis is centred.
			Assert.Equal(new RectangleF(100, 0, 200, 100), Bounds("height=\"100\" viewBox=\"0 0 100 50\"", false));

			// Percentages of the viewport.
			Assert.Equal(new RectangleF(0, 0, 200, 150), Bounds("width=\"50%\" height=\"50%\"", false));
		}

		[Fact]
		public void GetBoundsWithArraysRoundsLeftTopAndCeilsRightBottom()
		{
			SVG svg = Load("<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 4 1\"/>");
			// The arrays hold left, top, right and bottom, so this viewport is 100 wide and 50
			// tall.
			int[] viewPort = { 10, 20, 110, 70 };
			int[] bounds = new int[4];

			svg.GetBounds(ref viewPort, ref bounds);

			// 100 x 25 centred in 100 x 50: top 32.5 rounds to even, bottom 57.5 goes up.
			Assert.Equal(new[] { 10, 32, 110, 58 }, bounds);

			// Equal left and right give no width, and the output array is left as it was.
			int[] empty = { 10, 20, 10, 70 };
			int[] untouched = { 1, 2, 3, 4 };
			svg.GetBounds(ref empty, ref untouched);
			Assert.Equal(new[] { 1, 2, 3, 4 }, untouched);
		}

		/// <summary>
		/// Two shapes in a 10 by 10 viewBox, shared by both paint tests so the Graphics path and
		/// the device-context path can be compared.
		/// </summary>
		const string Shapes = "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 10 10\">" +
			"<rect x=\"5\" y=\"0\" width=\"5\" height=\"5\" fill=\"red\"/>" +
			"<rect x=\"2\" y=\"6\" width=\"2\" height=\"2\" fill=\"#00f\" stroke=\"#0f0\" stroke-width=\"0.5\"/></svg>";

		/// <summary>
		/// The bitmaps are never cleared, so pixels no shape covers keep alpha 0.
		/// </summary>
		static void AssertShapes(Bitmap bitmap)
		{
			// The viewBox maps by 10: the red square covers 50..100 x 0..50.
			Assert.Equal(Color.Red.ToArgb(), bitmap.GetPixel(75, 25).ToArgb());
			Assert.Equal(0, bitmap.GetPixel(25, 25).A);
			// The stroke is 5 pixels wide around the blue square at 20..40 x 60..80.
			Assert.Equal(Color.Lime.ToArgb(), bitmap.GetPixel(20, 70).ToArgb());
			Assert.Equal(Color.Blue.ToArgb(), bitmap.GetPixel(30, 70).ToArgb());
			Assert.Equal(0, bitmap.GetPixel(30, 90).A);
		}

		[Fact]
		public void PaintDrawsShapesWhereTheViewBoxMapsThem()
		{
			using (Bitmap bitmap = new Bitmap(100, 100))
			{
				using (Graphics graphics = Graphics.FromImage(bitmap))
					Load(Shapes).Paint(graphics, new RectangleF(0, 0, 100, 100));

				AssertShapes(bitmap);
			}
		}

		[Fact]
		public void PaintOnADeviceContextDrawsIntoItsBitmap()
		{
			using (Bitmap bitmap = new Bitmap(100, 100))
			{
				using (Graphics graphics = Graphics.FromImage(bitmap))
				{
					// Painting must finish and the context be released before the Graphics is
					// disposed and the bitmap read.
					IntPtr hdc = graphics.GetHdc();
					int[] viewPort = { 0, 0, 100, 100 };
					Load(Shapes).Paint(hdc, ref viewPort);
					graphics.ReleaseHdc(hdc);
				}

				AssertShapes(bitmap);
			}
		}

		[Fact]
		public void PaintIntoAViewportAwayFromTheOriginKeepsGroupsAtTheFarCorner()
		{
			// One group is plain and one goes through a zero offset filter, so both should land at
			// the same shifted place.
			SVG svg = Load("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"400\" height=\"300\">" +
				"<filter id=\"f\"><feOffset dx=\"0\" dy=\"0\"/></filter>" +
				"<g fill=\"blue\"><rect x=\"340\" y=\"10\" width=\"50\" height=\"50\"/></g>" +
				"<g filter=\"url(#f)\" fill=\"lime\"><rect x=\"340\" y=\"240\" width=\"50\" height=\"50\"/></g></svg>");

			using (Bitmap bitmap = new Bitmap(500, 300))
			{
				// The viewport GetBounds gives for a 500 x 300 canvas: 50 in from the left.
				using (Graphics graphics = Graphics.FromImage(bitmap))
					svg.Paint(graphics, svg.GetBounds(new RectangleF(0, 0, 500, 300)));

				// The rect at 340..390 plus the 50-pixel shift covers 390..440, so x 415 is inside
				// for the plain group and the filtered one alike.
				Assert.Equal(Color.Blue.ToArgb(), bitmap.GetPixel(415, 35).ToArgb());
				Assert.Equal(Color.Lime.ToArgb(), bitmap.GetPixel(415, 265).ToArgb());
			}
		}

		[Fact]
		public void StyleParserReadsColoursLengthsDashesAndAlpha()
		{
			// Three-digit hex repeats each digit; surrounding spaces are trimmed and hex case is
			// ignored.
			Assert.Equal(Color.FromArgb(255, 0x11, 0x22, 0x33).ToArgb(), StyleParser.ParseColor("#123").Value.ToArgb());
			Assert.Equal(Color.FromArgb(255, 0x12, 0xab, 0xef).ToArgb(), StyleParser.ParseColor(" #12ABef ").Value.ToArgb());
			// rgb accepts percentages of 255 as well as plain numbers, so 100% is 255.
			Assert.Equal(Color.FromArgb(255, 255, 128, 0).ToArgb(), StyleParser.ParseColor("rgb(100%, 128, 0)").Value.ToArgb());
			Assert.Equal(Color.FromArgb(255, 0, 128, 0).ToArgb(), StyleParser.ParseColor("Green").Value.ToArgb());
			// none, transparent, two-digit hex and an unknown name all give null rather than a
			// colour.
			Assert.Null(StyleParser.ParseColor("none"));
			Assert.Null(StyleParser.ParseColor("transparent"));
			Assert.Null(StyleParser.ParseColor("#12"));
			Assert.Null(StyleParser.ParseColor("nosuchcolour"));

			Assert.Equal(new[] { "12.5", "px" }, StyleParser.SplitValue("12.5px"));
			Assert.Equal(new[] { "50", "%" }, StyleParser.SplitValue("50%"));
			Assert.Equal(new[] { "1", "em" }, StyleParser.SplitValue("1em"));
			Assert.Equal(new[] { "3" }, StyleParser.SplitValue("3"));

			// 2.54cm is one inch, 96 pixels; 18pt is 18 × 96 / 72 = 24; a pica is 16. The third
			// argument is the em size, with ex at half of it, and a percentage takes its share of
			// the second argument.
			Assert.Equal(96f, SvgHelper.ToPixels(new Length("2.54cm"), 0, 16), 3);
			Assert.Equal(24f, SvgHelper.ToPixels(new Length("18pt"), 0, 16), 3);
			Assert.Equal(16f, SvgHelper.ToPixels(new Length("1pc"), 0, 16), 3);
			Assert.Equal(10f, SvgHelper.ToPixels(new Length("2ex"), 0, 10), 3);
			Assert.Equal(30f, SvgHelper.ToPixels(new Length("2em"), 0, 15), 3);
			Assert.Equal(50f, SvgHelper.ToPixels(new Length("25%"), 200, 16), 3);
			// An unknown unit throws as soon as the Length is built.
			Assert.Throws<NotSupportedException>(() => new Length("3furlongs"));

			// Commas and spaces both separate values; an odd count is repeated once to make it
			// even.
			Assert.Equal(new[] { 5f, 3f, 2f, 5f, 3f, 2f }, StyleParser.ParseDashPattern("5, 3 2"));
			Assert.Equal(new[] { 4f, 1f }, StyleParser.ParseDashPattern("4,1"));

			// The opacities are combined, scaled to 0..255 and clamped at both ends: 0.5 gives
			// 127.5, 2 caps at 255, and a negative value gives 0.
			Assert.Equal(127.5f, StyleParser.ComputeAlpha(new[] { "0.5", "1" }), 3);
			Assert.Equal(255f, StyleParser.ComputeAlpha(new[] { "2", "1" }), 3);
			Assert.Equal(0f, StyleParser.ComputeAlpha(new[] { "0.5", "-1" }), 3);
		}

		[Fact]
		public void ViewBoxTransformScalesUniformlyAndCentres()
		{
			ViewBoxTransform wide = new ViewBoxTransform(new RectangleF(10, 10, 100, 50),
				new RectangleF(0, 0, 400, 300), Modes.Step4, EmfToSvg.Level4);
			// Passing false to GetScale leaves the clip as it is, here null.
			GraphicsPath clip = null;

			// min(4, 6) = 4; the 400 x 200 picture is centred 50 down; the viewBox origin goes there.
			Assert.Equal(4f, wide.GetScale(null, null, ref clip, false));
			Assert.Null(clip);
			// Values is the matrix a, b, c, d, e, f: scale 4, then −10 × 4 = −40 in x and 50 − 10
			// × 4 = 10 in y, so the viewBox corner lands at 0, 50.
			Assert.Equal(new[] { 4f, 0, 0, 4f, -40f, 10f }, wide.Values);

			GraphicsPath path = new GraphicsPath();
			path.AddLine(10, 10, 110, 60);
			wide.Transform(path, ref clip);
			Assert.Equal(new PointF(0, 50), path.PathPoints[0]);
			Assert.Equal(new PointF(400, 250), path.PathPoints[1]);
			// The clip starts as the viewBox and is mapped with the path.
			Assert.Equal(new RectangleF(0, 50, 400, 200), clip.GetBounds());

			// Without a viewBox: 1:1 at the origin of the bounds, clipped to their size.
			ViewBoxTransform plain = new ViewBoxTransform(null, new RectangleF(5, 7, 20, 30), Modes.Step2, EmfToSvg.Level2);
			// Passing true makes GetScale create the clip: the bounds' size at the origin, before
			// the translation to 5, 7.
			GraphicsPath started = null;
			Assert.Equal(1f, plain.GetScale(null, null, ref started, true));
			Assert.Equal(new RectangleF(0, 0, 20, 30), started.GetBounds());
			Assert.Equal(new[] { 1f, 0, 0, 1f, 5f, 7f }, plain.Values);

			// Empty bounds, as the document is first arranged with, do not throw.
			new ViewBoxTransform(new RectangleF(0, 0, 10, 10), RectangleF.Empty, Modes.Step4, EmfToSvg.Level4);
		}
	}
}
