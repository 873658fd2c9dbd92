namespace NorvoZo.Tests
{
	using System;
	using System.Drawing;
	using System.IO;
	using System.Text;
	using Xunit;

	/// <summary>
	/// Reads SVG text, paints it 1:1 onto a white bitmap and checks pixels.
	/// </summary>
	public class ReaderTests
	{
		#region Helpers

		/// <summary>
		/// Paints the content inside an <i>svg</i> root of the given size (viewBox the same) onto a white bitmap.
		/// </summary>
		private static Bitmap Render(string content, int width = 100, int height = 100)
		{
			string text = string.Format(
				"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{0}\" height=\"{1}\" viewBox=\"0 0 {0} {1}\">{2}</svg>",
				width, height, content);
			SVG svg = new SVG(new MemoryStream(Encoding.UTF8.GetBytes(text)));
			Bitmap bitmap = new Bitmap(width, height);

			using (Graphics graphics = Graphics.FromImage(bitmap))
			{
				graphics.Clear(Color.White);
				svg.Paint(graphics, new RectangleF(0, 0, width, height));
			}

			return bitmap;
		}

		/// <summary>
		/// Asserts that the pixel at x, y has the colour, each channel within a tolerance.
		/// </summary>
		private static void AssertColor(Bitmap bitmap, int x, int y, int r, int g, int b, int tolerance = 12)
		{
			Color c = bitmap.GetPixel(x, y);
			Assert.True(Math.Abs(c.R - r) <= tolerance && Math.Abs(c.G - g) <= tolerance && Math.Abs(c.B - b) <= tolerance,
				string.Format("pixel ({0},{1}) is {2}, expected ({3},{4},{5})", x, y, c, r, g, b));
		}

		private static void AssertWhite(Bitmap bitmap, int x, int y)
		{
			AssertColor(bitmap, x, y, 255, 255, 255);
		}

		/// <summary>
		/// The dark pixels of a band of rows: how many, and the mean of their x.
		/// </summary>
		private static int DarkPixels(Bitmap bitmap, int top, int bottom, out float meanX)
		{
			int count = 0;
			long sum = 0;

			for (int y = top; y < bottom; y++)
			{
				for (int x = 0; x < bitmap.Width; x++)
				{
					if (bitmap.GetPixel(x, y).GetBrightness() < 0.5f)
					{
						count++;
						sum += x;
					}
				}
			}

			meanX = count > 0 ? (float)sum / count : -1;
			return count;
		}
		#endregion

		[Fact]
		public void BasicShapesAreFilled()
		{
			using (Bitmap b = Render(
				"<rect x='5' y='5' width='20' height='20' rx='6' fill='red'/>" +
				"<circle cx='50' cy='15' r='10' fill='lime'/>" +
				"<ellipse cx='82' cy='15' rx='15' ry='5' fill='blue'/>" +
				"<line x1='5' y1='40' x2='95' y2='40' stroke='black' stroke-width='4'/>" +
				"<polyline points='5,60 25,60 25,80' fill='none' stroke='blue' stroke-width='4'/>" +
				"<polygon points='50,55 70,55 70,75 50,75' fill='#00f'/>"))
			{
				AssertColor(b, 15, 15, 255, 0, 0);
				AssertWhite(b, 6, 6); // rounded corner
				AssertColor(b, 50, 15, 0, 255, 0);
				AssertWhite(b, 50, 27);
				AssertColor(b, 95, 15, 0, 0, 255);
				AssertWhite(b, 82, 22);
				AssertColor(b, 50, 40, 0, 0, 0);
				AssertColor(b, 15, 60, 0, 0, 255);
				AssertColor(b, 25, 72, 0, 0, 255);
				AssertWhite(b, 15, 72); // polyline is not filled
				AssertColor(b, 60, 65, 0, 0, 255);
				AssertWhite(b, 80, 65);
			}
		}

		[Fact]
		public void ClosedFiguresWithCurvesStrokeTheirClosingEdge()
		{
			using (Bitmap b = Render(
				"<rect x='10' y='10' width='80' height='60' rx='10' fill='red' stroke='blue' stroke-width='4'/>" +
				"<path d='M10 90 Q50 75 90 90 Z' fill='none' stroke='black' stroke-width='4'/>"))
			{
				AssertColor(b, 9, 40, 0, 0, 255); // the left edge closes the rounded rect
				AssertColor(b, 91, 40, 0, 0, 255);
				AssertColor(b, 50, 91, 0, 0, 0); // the closing line of Z
			}
		}

		[Fact]
		public void PathCommandsAbsoluteRelativeAndRepeated()
		{
			using (Bitmap b = Render(
				// M with repeated pairs (implicit lineto), then H V Z
				"<path d='M10 10 30 10 30 30 H10 Z' fill='red'/>" +
				// relative, with compact numbers
				"<path d='m40 10h20v20h-20z' fill='lime'/>" +
				// quadratic and smooth quadratic, cubic and smooth cubic
				"<path d='M70 30 Q80 0 90 30 Z' fill='blue'/>" +
				"<path d='M10 60 C10 40 30 40 30 60 S50 80 50 60 Z' fill='black'/>" +
				// half circle arcs: absolute and relative with compact flags
				"<path d='M60 70 A15 15 0 0 1 90 70 Z' fill='red'/>" +
				"<path d='M60 75a15 15 0 0030 0z' fill='blue'/>"))
			{
				AssertColor(b, 20, 20, 255, 0, 0);
				AssertColor(b, 50, 20, 0, 255, 0);
				AssertWhite(b, 35, 20);
				AssertColor(b, 80, 25, 0, 0, 255);
				AssertWhite(b, 72, 12);
				AssertColor(b, 20, 52, 0, 0, 0);
				AssertColor(b, 40, 66, 0, 0, 0);
				AssertWhite(b, 20, 66);
				AssertColor(b, 75, 62, 255, 0, 0); // arc bulges up (sweep 1)
				AssertWhite(b, 75, 53);
				AssertColor(b, 75, 85, 0, 0, 255); // arc bulges down (sweep 0)
				AssertWhite(b, 75, 92);
			}
		}

		[Fact]
		public void StylesInheritAndOverride()
		{
			using (Bitmap b = Render(
				"<g fill='red' style='fill:blue' stroke='black'>" +
				"<rect x='0' y='0' width='20' height='20' stroke='none'/>" + // inherits the group's style fill
				"<rect x='25' y='0' width='20' height='20' fill='lime' stroke='none'/>" + // own beats inherited
				"<rect x='50' y='0' width='20' height='20' fill='lime' style='fill:red' stroke='none'/>" + // style beats attribute
				"<rect x='75' y='5' width='20' height='10' fill='none' stroke-width='4'/>" + // inherited stroke, no fill
				"</g>" +
				"<path d='M0 30h40v40h-40z M10 40h20v20h-20z' fill='red' fill-rule='evenodd'/>" +
				"<path d='M50 30h40v40h-40z M60 40h20v20h-20z' fill='red'/>" +
				"<rect x='0' y='80' width='20' height='20' fill='blue' opacity='0.5'/>" +
				"<rect x='25' y='80' width='20' height='20' fill='blue' fill-opacity='0.5'/>" +
				"<rect x='50' y='80' width='20' height='20' fill='none'/>"))
			{
				AssertColor(b, 10, 10, 0, 0, 255);
				AssertColor(b, 35, 10, 0, 255, 0);
				AssertColor(b, 60, 10, 255, 0, 0);
				AssertColor(b, 75, 10, 0, 0, 0);
				AssertWhite(b, 85, 10);
				AssertWhite(b, 20, 50); // evenodd hole
				AssertColor(b, 70, 50, 255, 0, 0); // nonzero: same direction, no hole
				AssertColor(b, 10, 90, 128, 128, 255);
				AssertColor(b, 35, 90, 128, 128, 255);
				AssertWhite(b, 60, 90);
			}
		}

		[Fact]
		public void TransformListsApplyRightToLeftThenAncestors()
		{
			using (Bitmap b = Render(
				"<rect width='10' height='10' fill='red' transform='translate(20,0) scale(2)'/>" +
				"<rect width='10' height='10' fill='blue' transform='scale(2) translate(20,0)'/>" +
				"<g transform='translate(0,50)'><rect width='10' height='10' fill='lime' transform='scale(2,1)'/></g>" +
				"<rect x='-5' y='-5' width='10' height='10' fill='black' transform='matrix(1 0 0 1 80 80) rotate(45)'/>"))
			{
				AssertColor(b, 35, 15, 255, 0, 0); // 20..40
				AssertWhite(b, 15, 5);
				AssertColor(b, 45, 15, 0, 0, 255); // 40..60
				AssertColor(b, 15, 55, 0, 255, 0); // 0..20, 50..60
				AssertWhite(b, 15, 65);
				AssertColor(b, 80, 86, 0, 0, 0); // the diamond reaches 7 below its centre
				AssertWhite(b, 86, 86);
			}
		}

		[Fact]
		public void GroupOpacityAppliesToTheWholeGroupInDocumentOrder()
		{
			using (Bitmap b = Render(
				"<g opacity='0.5' fill='blue'>" +
				"<rect x='0' y='0' width='40' height='40'/><rect x='20' y='20' width='40' height='40'/>" +
				"</g>" +
				"<g fill='red'><rect x='60' y='0' width='20' height='40'/>" +
				"<g><rect x='70' y='10' width='20' height='20' fill='blue'/></g>" +
				"<rect x='80' y='15' width='20' height='10' fill='lime'/></g>"))
			{
				AssertColor(b, 10, 10, 128, 128, 255);
				AssertColor(b, 30, 30, 128, 128, 255); // overlap not darker
				AssertColor(b, 65, 20, 255, 0, 0);
				AssertColor(b, 75, 12, 0, 0, 255);
				AssertColor(b, 85, 20, 0, 255, 0); // after the nested group, above it
			}
		}

		[Fact]
		public void TextSitsOnItsBaselineAndFollowsTheAnchor()
		{
			float startX, middleX;

			using (Bitmap b = Render("<text x='100' y='40' font-size='24' font-family='sans-serif'>Hello</text>", 200, 100))
			{
				Assert.True(DarkPixels(b, 25, 41, out startX) > 30);
				Assert.Equal(0, DarkPixels(b, 44, 100, out _));
				Assert.True(startX > 100);
			}

			using (Bitmap b = Render("<text x='100' y='40' font-size='24' text-anchor='middle'>Hello</text>", 200, 100))
			{
				Assert.True(DarkPixels(b, 25, 41, out middleX) > 30);
				Assert.InRange(middleX, 90, 110);
				Assert.InRange(startX - middleX, 20, 45);
			}
		}

		[Fact]
		public void PatternsTileTheShape()
		{
			using (Bitmap b = Render(
				"<defs><pattern id='p' patternUnits='userSpaceOnUse' width='20' height='20'>" +
				"<rect width='10' height='10' fill='red'/></pattern>" +
				"<pattern id='q' width='0.5' height='0.5'><rect width='5' height='5' fill='blue'/></pattern></defs>" +
				"<rect width='60' height='40' fill='url(#p)'/>" +
				"<rect x='60' y='60' width='40' height='40' fill='url(#q)'/>" +
				"<rect x='0' y='60' width='20' height='20' fill='url(#missing)'/>"))
			{
				AssertColor(b, 5, 5, 255, 0, 0);
				AssertWhite(b, 15, 5);
				AssertColor(b, 25, 25, 255, 0, 0);
				AssertColor(b, 45, 5, 255, 0, 0);
				AssertWhite(b, 45, 15);
				// objectBoundingBox: tiles of 20x20 from the shape's corner
				AssertColor(b, 62, 62, 0, 0, 255);
				AssertColor(b, 82, 82, 0, 0, 255);
				AssertWhite(b, 70, 70);
				AssertWhite(b, 10, 70);
			}
		}

		[Fact]
		public void NestedSvgMapsItsViewBoxAndClips()
		{
			using (Bitmap b = Render(
				"<svg x='20' y='20' width='40' height='40' viewBox='0 0 10 10'>" +
				"<rect width='5' height='5' fill='red'/>" +
				"<circle cx='10' cy='10' r='4' fill='blue'/>" +
				"</svg>"))
			{
				AssertColor(b, 30, 30, 255, 0, 0); // (0..5) -> 20..40
				AssertWhite(b, 45, 30);
				AssertColor(b, 55, 55, 0, 0, 255);
				AssertWhite(b, 65, 58); // the circle is clipped at 60
				AssertWhite(b, 58, 65);
			}
		}
	}
}
