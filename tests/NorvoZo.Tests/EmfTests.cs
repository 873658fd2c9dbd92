/*
 * Builds small enhanced metafiles byte by byte, converts them to SVG through the platform's GDI
 * and the SVG class, and checks the elements that come out. EmfBuilder appends records to one
 * memory stream; each fluent call adds one or more records and returns the builder, and Bytes must
 * come last, since it appends the end-of-file record and patches the header's total size and
 * record count. Convert turns those bytes into a metafile handle, saves the SVG and parses it with
 * LINQ to XML. Each test then finds the scaled outer group, its clip paths and the styled groups,
 * and compares attributes with the coordinates it wrote.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Xunit;

namespace NorvoZo.Tests
{
    /// <summary>
    /// Each test builds its own metafile, so the tests share no state beyond the static colour and
    /// namespaces.
    /// </summary>
    public class EmfTests
    {
        /// <summary>
        /// Gives a metafile handle for raw EMF bytes, or zero when the bytes are not accepted as a
        /// metafile.
        /// </summary>
        [DllImport("gdi32.dll")]
        static extern IntPtr SetEnhMetaFileBits(uint size, byte[] bytes);

        /// <summary>
        /// Frees the handle that SetEnhMetaFileBits returned; Convert calls it in a finally block.
        /// </summary>
        [DllImport("gdi32.dll")]
        static extern bool DeleteEnhMetaFile(IntPtr hemf);

        /// <summary>
        /// Elements are looked up in the SVG namespace, and the href of use elements in the XLink
        /// namespace.
        /// </summary>
        static readonly XNamespace Svg = "http://www.w3.org/2000/svg";
        static readonly XNamespace XLink = "http://www.w3.org/1999/xlink";

        // Builds an enhanced metafile in memory, record by record ([MS-EMF] 2.3).
        internal sealed class EmfBuilder
        {
            /// <summary>
            /// The record type numbers of the records written here; PatCopy is the raster operation
            /// for BitBlt and RgnCopy the mode for the clip region.
            /// </summary>
            const uint Header = 1, ExcludeClipRect = 29, MoveToEx = 27,
                SelectObject = 37, DeleteObject = 40, CreateDibPatternBrushPt = 94, LineTo = 54, BeginPath = 59, EndPath = 60, CloseFigure = 61,
                BitBlt = 76, ExtSelectClipRgn = 75, CreateBrushIndirect = 39, GdiComment = 70,
                Polygon16 = 86, Eof = 14, ProductComment = 21592, RgnCopy = 5, PatCopy = 0x00F00021;

            readonly MemoryStream stream = new MemoryStream();
            readonly BinaryWriter w;
            /// <summary>
            /// Counts every record written, the header and end-of-file included, for nRecords in
            /// Bytes.
            /// </summary>
            int records;

            /// <summary>
            /// The bounds are in device units; handles becomes nHandles and must be large enough
            /// for the highest object index the test uses, for example 5 when brushes 3 and 4 are
            /// created.
            /// </summary>
            public EmfBuilder(int left, int top, int right, int bottom, ushort handles)
            {
                w = new BinaryWriter(stream);
                Record(Header, () =>
                {
                    Rect(left, top, right, bottom); // rclBounds (device units)
                    Rect(left * 26, top * 26, right * 26, bottom * 26); // rclFrame (0.01 mm)
                    w.Write(0x464D4520u); // " EMF"
                    w.Write(0x00010000u); // nVersion
                    // Both fields are zero here and are overwritten in Bytes at offsets 48 and 52:
                    // 8 for type and size, 16 each for rclBounds and rclFrame, then 4 for the
                    // signature and 4 for the version.
                    w.Write(0L); // nBytes, nRecords: set in Bytes()
                    w.Write(handles); w.Write((ushort)0); // nHandles, sReserved
                    w.Write(0L); w.Write(0u); // nDescription, offDescription, nPalEntries
                    w.Write(1024); w.Write(768); w.Write(270); w.Write(203); // szlDevice, szlMillimeters
                });
            }

            void Rect(int l, int t, int r, int b) { w.Write(l); w.Write(t); w.Write(r); w.Write(b); }

            /// <summary>
            /// Writes the type and a zero size, runs the payload, pads to a multiple of four bytes,
            /// then seeks back and writes the real size. For example, a MoveToEx record is 8 header
            /// bytes plus two ints, so its size is 16.
            /// </summary>
            EmfBuilder Record(uint type, Action payload = null)
            {
                long start = stream.Position;
                w.Write(type); w.Write(0u);
                payload?.Invoke();
                while (stream.Position % 4 != 0) w.Write((byte)0);
                long end = stream.Position;
                stream.Position = start + 4; w.Write((uint)(end - start));
                stream.Position = end;
                records++;
                return this;
            }

            public EmfBuilder Brush(uint index, Color color) => Record(CreateBrushIndirect, () =>
            {
                w.Write(index); // ihBrush
                w.Write(0u); // lbStyle BS_SOLID
                // A COLORREF stores red, green and blue in byte order with a zero fourth byte, so
                // BrushColor is written as 0x12, 0x34, 0x56, 0.
                w.Write(new[] { color.R, color.G, color.B, (byte)0 }); // lbColor COLORREF
                w.Write(0u); // lbHatch
            });

            public EmfBuilder Select(uint index) => Record(SelectObject, () => w.Write(index));

            public EmfBuilder Delete(uint index) => Record(DeleteObject, () => w.Write(index));

            // EMR_CREATEDIBPATTERNBRUSHPT: an 8 x 8 monochrome pattern, each row's set bits in one byte.
            public EmfBuilder Pattern(uint index, byte row) => Record(CreateDibPatternBrushPt, () =>
            {
                w.Write(index); w.Write(0u); // ihBrush, iUsage
                // offBmi is 32 because the record header, ihBrush, iUsage and these four fields
                // take 32 bytes; cbBmi is the 40-byte header plus two 4-byte palette entries;
                // offBits is 32 + 48; cbBits is eight rows of 4 bytes.
                w.Write(32u); w.Write(48u); w.Write(80u); w.Write(32u); // offBmi, cbBmi, offBits, cbBits
                w.Write(40); w.Write(8); w.Write(8); w.Write((short)1); w.Write((short)1); // biSize, biWidth, biHeight, biPlanes, biBitCount
                for (int i = 0; i < 6; i++) w.Write(0); // biCompression .. biClrImportant
                w.Write(0u); w.Write(0xFFFFFFu); // palette: black, white
                // Each row is padded to 4 bytes; the uint is written low byte first, so row lands
                // in the first byte, which holds all eight pixels of a one-bit row.
                for (int i = 0; i < 8; i++) w.Write((uint)row);
            });

            // EMR_GDICOMMENT: cbData, then the product's marker and operation, then its arguments.
            EmfBuilder Comment(uint op, Action args = null) => Record(GdiComment, () =>
            {
                // cbData is written as zero first and patched once the arguments are known. It
                // counts from the marker onward, leaving out its own 4 bytes, so BeginGroup gets
                // cbData 8 in a record of 20 bytes.
                long at = stream.Position;
                w.Write(0u); w.Write(ProductComment); w.Write(op);
                args?.Invoke();
                long end = stream.Position;
                stream.Position = at; w.Write((uint)(end - at - 4)); stream.Position = end;
            });

            public EmfBuilder BeginGroup() => Comment(12);
            public EmfBuilder EndGroup() => Comment(13);
            public EmfBuilder ShapeOrigin(int x, int y) => Comment(14, () => { w.Write(x); w.Write(y); });
            public EmfBuilder WriteElement() => Comment(15);
            public EmfBuilder Use(short index, int x, int y) => Comment(16, () => { w.Write(index); w.Write(x); w.Write(y); });

            /// <summary>
            /// Writes the figure as a path bracket: one MoveToEx, a LineTo for each further point,
            /// then CloseFigure and EndPath. It needs at least one point.
            /// </summary>
            public EmfBuilder Path(params Point[] points)
            {
                Record(BeginPath);
                Record(MoveToEx, () => { w.Write(points[0].X); w.Write(points[0].Y); });
                foreach (var p in points.Skip(1)) Record(LineTo, () => { w.Write(p.X); w.Write(p.Y); });
                Record(CloseFigure);
                return Record(EndPath);
            }

            public EmfBuilder Polygon(params Point[] points) => Record(Polygon16, () =>
            {
                // The bounds are the min and max of the points; the points themselves are written
                // as shorts, so coordinates must fit in 16 bits.
                Rect(points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X), points.Max(p => p.Y));
                w.Write((uint)points.Length);
                foreach (var p in points) { w.Write((short)p.X); w.Write((short)p.Y); }
            });

            // EMR_BITBLT with a pattern raster operation and no source bitmap.
            public EmfBuilder PatBlt(int x, int y, int cx, int cy) => Record(BitBlt, () =>
            {
                // rclBounds is inclusive, so a 70 by 30 blit at 5,6 ends at 74,35.
                Rect(x, y, x + cx - 1, y + cy - 1); // rclBounds
                w.Write(x); w.Write(y); w.Write(cx); w.Write(cy); // xDest, yDest, cxDest, cyDest
                w.Write(PatCopy); // dwRop
                w.Write(0); w.Write(0); // xSrc, ySrc
                foreach (var f in new[] { 1f, 0f, 0f, 1f, 0f, 0f }) w.Write(f); // xformSrc
                w.Write(0xFFFFFFu); // crBkColorSrc
                for (int i = 0; i < 5; i++) w.Write(0u); // iUsageSrc, offBmiSrc, cbBmiSrc, offBitsSrc, cbBitsSrc
            });

            // EMR_EXTSELECTCLIPRGN, RGN_COPY; no rectangles resets the clip to the default.
            public EmfBuilder ClipRegion(params Rectangle[] rects) => Record(ExtSelectClipRgn, () =>
            {
                // cbRgnData is the 32-byte RGNDATAHEADER plus 16 bytes per rectangle; with no
                // rectangles only cbRgnData 0 and the mode are written.
                w.Write(rects.Length == 0 ? 0u : (uint)(32 + 16 * rects.Length)); // cbRgnData
                w.Write(RgnCopy); // iMode
                if (rects.Length == 0) return;
                // The header holds dwSize 32, iType 1, nCount and nRgnSize, then the bounding
                // rectangle of all rectangles.
                w.Write(32u); w.Write(1u); w.Write((uint)rects.Length); w.Write((uint)(16 * rects.Length)); // RGNDATAHEADER
                Rect(rects.Min(r => r.Left), rects.Min(r => r.Top), rects.Max(r => r.Right), rects.Max(r => r.Bottom));
                foreach (var r in rects) Rect(r.Left, r.Top, r.Right, r.Bottom);
            });

            public EmfBuilder ExcludeClip(int l, int t, int r, int b) => Record(ExcludeClipRect, () => Rect(l, t, r, b));

            public byte[] Bytes()
            {
                // The end-of-file record gives no palette entries, an offset of 16 and nSizeLast
                // 20, which equals this record's own 8-byte header plus three uints.
                Record(Eof, () => { w.Write(0u); w.Write(16u); w.Write(20u); });
                byte[] bytes = stream.ToArray();
                // The header is patched only in the copied array, so calling Bytes twice would
                // append a second end-of-file record to the stream.
                BitConverter.GetBytes((uint)bytes.Length).CopyTo(bytes, 48);
                BitConverter.GetBytes((uint)records).CopyTo(bytes, 52);
                return bytes;
            }
        }

        /// <summary>
        /// Written as the COLORREF bytes 0x12, 0x34, 0x56, so the fills the tests expect read
        /// rgb(18,52,86).
        /// </summary>
        static readonly Color BrushColor = Color.FromArgb(0x12, 0x34, 0x56);

        /// <summary>
        /// One solid brush fills a grouped path and a polygon with its own shape origin, then a
        /// blit is drawn under a 80 by 40 clip region, which is reset afterwards.
        /// </summary>
        internal static byte[] GroupPathAndClipMetafile() =>
            new EmfBuilder(0, 0, 200, 200, 2)
                .Brush(1, BrushColor).Select(1)
                .BeginGroup()
                .Path(new Point(10, 20), new Point(60, 20), new Point(60, 70))
                .WriteElement()
                .ShapeOrigin(100, 100)
                .Polygon(new Point(100, 100), new Point(150, 100), new Point(125, 140))
                .WriteElement()
                .EndGroup()
                .ClipRegion(new Rectangle(0, 0, 80, 40))
                .PatBlt(5, 6, 70, 30)
                .ClipRegion()
                .Bytes();

        /// <summary>
        /// The first assertion fails when GDI does not accept the bytes; the handle is deleted even
        /// when Save or parsing throws.
        /// </summary>
        static XElement Convert(byte[] emf, float dpi)
        {
            IntPtr handle = SetEnhMetaFileBits((uint)emf.Length, emf);
            Assert.NotEqual(IntPtr.Zero, handle);
            try
            {
                new SVG(handle, dpi).Save(out string svg);
                Assert.NotNull(svg);
                return XElement.Parse(svg);
            }
            finally
            {
                DeleteEnhMetaFile(handle);
            }
        }

        /// <summary>
        /// Attributes are parsed with the invariant culture so that the dot in decimals is read the
        /// same on every machine culture; a missing attribute makes the parse throw.
        /// </summary>
        static float F(XElement e, string name) => float.Parse((string)e.Attribute(name), System.Globalization.CultureInfo.InvariantCulture);
        static RectangleF RectOf(XElement e) => new RectangleF(F(e, "x"), F(e, "y"), F(e, "width"), F(e, "height"));

        /// <summary>
        /// Single throws unless exactly one direct child group refers to the clip path with that
        /// id.
        /// </summary>
        static XElement ClipGroup(XElement scaled, string id) =>
            scaled.Elements(Svg + "g").Single(g => (string)g.Attribute("clip-path") == "url(#" + id + ")");

        [Fact]
        public void GroupedPathPolygonBrushBlitAndClipRegionBecomeSvg()
        {
            // At 2880 DPI the outer group is expected to carry scale(2); the 1440 DPI tests expect
            // scale(1).
            XElement root = Convert(GroupPathAndClipMetafile(), 2880f);

            XElement scaled = root.Element(Svg + "g");
            Assert.Equal("scale(2)", (string)scaled.Attribute("transform"));

            // Only the clip path with children is taken, so empty clip paths in defs are skipped.
            XElement clip = scaled.Element(Svg + "defs").Elements(Svg + "clipPath").Single(c => c.Elements().Any());
            string clipId = (string)clip.Attribute("id");
            Assert.Equal(new RectangleF(0, 0, 80, 40), RectOf(clip.Elements(Svg + "rect").Single()));

            XElement group = scaled.Elements(Svg + "g").Single(g => g.Attribute("style") != null);
            Assert.Equal("fill:rgb(18,52,86)", ((string)group.Attribute("style")).Replace(" ", ""));
            string d = (string)group.Element(Svg + "path").Attribute("d");
            // The regex puts a single space before each h, v, l or z, so the check does not depend
            // on the spacing the writer uses between commands.
            Assert.Equal("M10 20 h50 v50 z", System.Text.RegularExpressions.Regex.Replace(d, @"\s*([hvlz])", " $1"));
            XElement polygon = group.Element(Svg + "polygon");
            Assert.Equal("translate(100,100)", (string)polygon.Attribute("transform"));
            // The points are relative to the shape origin 100,100: 150,100 becomes 50,0 and
            // 125,140 becomes 25,40.
            Assert.Equal("0,0 50,0 25,40", (string)polygon.Attribute("points"));

            XElement clipped = ClipGroup(scaled, clipId);
            XElement rect = clipped.Element(Svg + "rect");
            Assert.Equal("rgb(18,52,86)", (string)rect.Attribute("fill"));
            Assert.Equal(new RectangleF(5, 6, 70, 30), RectOf(rect));
        }

        [Fact]
        public void RepeatedElementsBecomeUseAndExcludedRectanglesLeaveTheClip()
        {
            var triangle = new[] { new Point(0, 0), new Point(30, 0), new Point(15, 20) };
            // Moves the triangle by x,y; the tests pass the same offset as the shape origin, so
            // each polygon is the same shape relative to its origin.
            Point[] At(int x, int y) => triangle.Select(p => new Point(p.X + x, p.Y + y)).ToArray();

            byte[] emf = new EmfBuilder(0, 0, 200, 200, 2)
                .Brush(1, BrushColor).Select(1)
                .ExcludeClip(20, 20, 60, 60)
                .ExcludeClip(100, 100, 140, 150)
                .PatBlt(0, 0, 200, 200)
                .ClipRegion()
                .BeginGroup()
                .ShapeOrigin(10, 10).Polygon(At(10, 10)).WriteElement() // element 0
                .Use(0, 50, 10) // element 1: op 16 of element 0
                .ShapeOrigin(10, 60).Polygon(At(10, 60)).WriteElement() // element 2: identical shape
                .EndGroup()
                .Bytes();

            XElement scaled = Convert(emf, 1440f).Element(Svg + "g");
            Assert.Equal("scale(1)", (string)scaled.Attribute("transform"));

            XElement group = scaled.Elements(Svg + "g").Single(g => g.Attribute("style") != null);
            XElement original = group.Element(Svg + "polygon");
            string id = (string)original.Attribute("id");
            Assert.False(string.IsNullOrEmpty(id));
            Assert.Single(group.Elements(Svg + "polygon"));
            var uses = group.Elements(Svg + "use").ToList();
            Assert.Equal(2, uses.Count);
            Assert.All(uses, u => Assert.Equal("#" + id, (string)u.Attribute(XLink + "href")));
            // The use offsets are relative to the first element's origin 10,10: Use at 50,10 gives
            // 40,0 and the origin 10,60 gives 0,50.
            Assert.Equal(new[] { "40,0", "0,50" }, uses.Select(u => (string)u.Attribute("x") + "," + (string)u.Attribute("y")));

            XElement clip = scaled.Element(Svg + "defs").Elements(Svg + "clipPath").Single(c => c.Elements().Any());
            var rects = clip.Elements(Svg + "rect").Select(RectOf).ToList();
            bool Covered(float x, float y) => rects.Any(r => r.Contains(x, y));
            // 40,40 lies in the first excluded rectangle and 120,120 in the second; the four
            // points checked next lie outside both.
            Assert.False(Covered(40, 40));
            Assert.False(Covered(120, 120));
            Assert.True(Covered(10, 10));
            Assert.True(Covered(150, 30));
            Assert.True(Covered(120, 170));
            Assert.True(Covered(190, 190));

            XElement clipped = ClipGroup(scaled, (string)clip.Attribute("id"));
            Assert.Equal(new RectangleF(0, 0, 200, 200), RectOf(clipped.Element(Svg + "rect")));
        }

        [Fact]
        public void PatternBrushesTakeTheSelectedColorWithTheirAlpha()
        {
            // Brush 2 is created and deleted without being selected, so the pattern brush 3 must
            // take the colour of brush 1; brush 4 is made after stock BLACK_BRUSH is selected.
            byte[] emf = new EmfBuilder(0, 0, 200, 200, 5)
                .Brush(1, BrushColor).Select(1)
                .Brush(2, Color.Red).Delete(2) // brush 1 stays selected
                .Pattern(3, 0x0F).Select(3).PatBlt(0, 0, 10, 10)
                .Select(0x80000004).Pattern(4, 0x0F).Select(4).PatBlt(20, 0, 10, 10) // BLACK_BRUSH
                .Bytes();

            var rects = Convert(emf, 1440f).Descendants(Svg + "rect").ToList();
            Assert.Equal(new[] { "rgb(18,52,86)", "rgb(0,0,0)" }, rects.Select(r => (string)r.Attribute("fill")));
            // The pattern 0x0F sets four of the eight pixels in every row, and both rectangles are
            // expected at fill-opacity 0.5.
            Assert.All(rects, r => Assert.Equal(0.5, F(r, "fill-opacity"), 2));
        }

        [Fact]
        public void StockBrushesFillBlitsWithTheirColors()
        {
            byte[] emf = new EmfBuilder(0, 0, 200, 200, 2)
                .Brush(1, BrushColor).Select(1)
                .Select(0x80000000).PatBlt(0, 0, 10, 10) // WHITE_BRUSH
                .Select(0x80000003).PatBlt(20, 0, 10, 10) // DKGRAY_BRUSH
                .Bytes();

            var fills = Convert(emf, 1440f).Descendants(Svg + "rect").Select(r => (string)r.Attribute("fill"));
            // The expected fills are white for WHITE_BRUSH and 64,64,64 for DKGRAY_BRUSH, neither
            // taken from the selected brush 1.
            Assert.Equal(new[] { "rgb(255,255,255)", "rgb(64,64,64)" }, fills);
        }

        [Fact]
        public void ClipRegionStillSelectedAtTheEndIsWritten()
        {
            byte[] emf = new EmfBuilder(0, 0, 200, 200, 2)
                .Brush(1, BrushColor).Select(1)
                .ClipRegion(new Rectangle(0, 0, 80, 40)).PatBlt(0, 0, 10, 10)
                .ClipRegion(new Rectangle(0, 0, 100, 100)).PatBlt(20, 0, 10, 10)
                .Bytes();

            XElement scaled = Convert(emf, 1440f).Element(Svg + "g");
            // The region selected last is never reset before the end, yet it must be written as
            // the last clip path and clip the second blit.
            XElement clip = scaled.Element(Svg + "defs").Elements(Svg + "clipPath").Last();
            Assert.Equal(new RectangleF(0, 0, 100, 100), RectOf(clip.Element(Svg + "rect")));
            Assert.Equal(new RectangleF(20, 0, 10, 10), RectOf(ClipGroup(scaled, (string)clip.Attribute("id")).Element(Svg + "rect")));
        }
    }
}
