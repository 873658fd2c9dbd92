/*
 * Byte-exact layouts for metafile record payloads and the enums stored in their fields; the
 * converter reads them straight from record memory with Marshal.PtrToStructure. Pack = 1 puts
 * every field back to back with no padding, so a struct's offsets match the record bytes and
 * Marshal.SizeOf gives the offset of whatever follows it. The Scale methods multiply coordinates
 * by a per-axis factor in place and return the changed value, so callers assign the result. The
 * integer variants truncate toward zero. The conversion helpers turn integer geometry into
 * System.Drawing float types.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;

namespace NorvoZo.Export
{
    /// <summary>
    /// A container for the nested types only, with no state or members of its own.
    /// </summary>
    public class Structs
    {
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        internal struct ShortPoint
		{
			internal Int16 X;
			internal Int16 Y;

			public override String ToString()
			{
				return "{" + X.ToString() + ", " + Y.ToString() + "}";
			}

            /// <summary>
            /// Changes this value and returns it, so on a local the call both updates the variable
            /// and yields the same value. The product is cast back to Int16, which drops the
            /// fraction: X = 7 with scale.X = 1.5 gives 10.5, stored as 10.
            /// </summary>
            internal ShortPoint Scale(PointF scale)
            {
                X = (Int16)(X * scale.X);
                Y = (Int16)(Y * scale.Y);

                return this;
            }

			internal PointF ToPointF()
			{
				return new PointF((float)X, (float)Y);
			}
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
		internal struct IntPoint
		{
			internal Int32 X;
			internal Int32 Y;

			internal PointF ToPointF()
			{
				return new PointF((float)X,
					(float)Y);
			}

			/// <summary>
			/// The same in-place, truncating scale as ShortPoint, with 32-bit results.
			/// </summary>
			internal IntPoint Scale(PointF scale)
			{
				X = (Int32)(X * scale.X);
				Y = (Int32)(Y * scale.Y);
				return this;
			}

			public override String ToString()
			{
				return "{" + X.ToString() + ", " + Y.ToString() + "}";
			}
		}

		/// <summary>
		/// Stores two opposite corners as edges rather than as a size, in 16 bytes.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
		internal struct IntRect
		{
			internal int Left;
			internal int Top;
			internal int Right;
			internal int Bottom;

			/// <summary>
			/// Each edge scales on its own axis, Left and Right by scale.X and Top and Bottom by
			/// scale.Y. A negative factor therefore swaps their order: Left 2 and Right 5 with
			/// scale.X = -1 become -2 and -5.
			/// </summary>
			internal IntRect Scale(PointF scale)
			{
				Left = (Int32)(Left * scale.X);
				Top = (Int32)(Top * scale.Y);
				Right = (Int32)(Right * scale.X);
				Bottom = (Int32)(Bottom * scale.Y);
				return this;
			}

			public override string ToString()
			{
				return "{" + Left.ToString() + ", " + Top.ToString() + ", " + Right.ToString() + ", " + Bottom.ToString() + "}";
			}

			/// <summary>
			/// Width and height are plain differences, so inverted edges give negative sizes: Left
			/// 10 and Right 4 yield width -6, where Normalize gives X 4 and width 6.
			/// </summary>
			internal RectangleF ToRectangleF()
			{
				return new RectangleF(
					(Single)Left,
					(Single)Top,
					(Single)(Right - Left),
					(Single)(Bottom - Top));
			}

			/// <summary>
			/// Orders the edges first, so the rectangle never has a negative width or height.
			/// </summary>
			internal RectangleF Normalize()
			{
				return RectangleF.FromLTRB(
					(Single)Math.Min(Left, Right),
					(Single)Math.Min(Top, Bottom),
					(Single)Math.Max(Left, Right),
					(Single)Math.Max(Top, Bottom));
			}
		}

		/// <summary>
		/// Unlike IntRect, this stores an origin plus a size; Size = 16 matches its four floats.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 16, CharSet = CharSet.Unicode)]
		internal struct FloatRect
		{
			internal Single Left;
			internal Single Top;
			internal Single Width;
			internal Single Height;

			internal FloatRect Scale(PointF scale)
			{
				Left *= scale.X;
				Top *= scale.Y;
				Width *= scale.X;
				Height *= scale.Y;
				return this;
			}

			public override string ToString()
			{
				// Prints the right and bottom edges rather than the size: Left 2, Top 1, Width 3,
				// Height 4 prints {2, 1, 5, 5}.
				return "{" + Left.ToString() + ", " + Top.ToString() + ", " + (Left + Width).ToString() + ", " + (Top + Height).ToString() + "}";
			}
		}

		/// <summary>
		/// Origin plus size in 16-bit values, eight bytes in all.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 8, CharSet = CharSet.Unicode)]
		internal struct ShortRect
		{
			internal Int16 Left;
			internal Int16 Top;
			internal Int16 Width;
			internal Int16 Height;

			internal ShortRect Scale(PointF scale)
			{
				Left = (Int16)(Left * scale.X);
				Top = (Int16)(Top * scale.Y);
				Width = (Int16)(Width * scale.X);
				Height = (Int16)(Height * scale.Y);
				return this;
			}

			public override string ToString()
			{
				// Left + Width is added as int after promotion, so a printed edge can exceed the
				// Int16 range without wrapping.
				return "{" + Left.ToString() + ", " + Top.ToString() + ", " + (Left + Width).ToString() + ", " + (Top + Height).ToString() + "}";
			}
		}

		/// <summary>
		/// The origin-and-size counterpart of IntRect; ToString likewise prints X + Width and Y +
		/// Height as the far edges.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 16, CharSet = CharSet.Unicode)]
		internal struct IntBox
		{
			internal Int32 X;
			internal Int32 Y;
			internal Int32 Width;
			internal Int32 Height;

			internal IntBox Scale(PointF scale)
			{
				X = (Int32)(X * scale.X);
				Y = (Int32)(Y * scale.Y);
				Width = (Int32)(Width * scale.X);
				Height = (Int32)(Height * scale.Y);
				return this;
			}

			public override string ToString()
			{
				return "{" + X.ToString() + ", " + Y.ToString() + ", " + (X + Width).ToString() + ", " + (Y + Height).ToString() + "}";
			}
		}

		/// <summary>
		/// Six 32-bit floats, 24 bytes, in the order M11, M12, M21, M22, Dx, Dy as they sit in the
		/// record; nothing here does arithmetic with them.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 24, CharSet = CharSet.Unicode)]
		internal struct TransformMatrix
		{
			internal Single M11;
			internal Single M12;
			internal Single M21;
			internal Single M22;
			internal Single Dx;
			internal Single Dy;

			public override string ToString()
			{
				return "{m11: " + M11.ToString() + ", m12: " + M12.ToString() + ", m21: " + M21.ToString() + ", m22: " + M22.ToString() + ", Dx: " + Dx.ToString() + ", Dy: " + Dy.ToString() + "}";
			}
		}

		/// <summary>
		/// The four bytes of a color in a record, so the fields after it are read at their own
		/// offsets.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 4, CharSet = CharSet.Unicode)]
		internal struct RgbColor
		{
			internal Byte Red;
			internal Byte Green;
			internal Byte Blue;
			internal Byte Reserved;

			internal Color ToColor()
			{
				// Reserved is dropped, and the result is fully opaque because the three-argument
				// FromArgb sets alpha to 255.
				return Color.FromArgb(Red, Green, Blue);
			}
		}

		/// <summary>
		/// Stored as a 4-byte int in PenData.Hatch; a number outside the named members still reads
		/// without error.
		/// </summary>
		internal enum SelectKind : int
		{
			Kind6 = 6,
			Kind7 = 7,
			Kind8 = 8,
			Kind9 = 9,
			Kind10 = 10,
			Kind11 = 11
		}

		/// <summary>
		/// Twelve bytes: a 4-byte ObjectClass, the four color bytes and a 4-byte SelectKind.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
		internal struct PenData
		{
			internal ObjectClass Style;
			internal RgbColor Color;
			internal SelectKind Hatch;
		}

		/// <summary>
		/// BrushIndex comes before the payload, so the payload starts four bytes into the record.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
		internal struct PenRecord
		{
			internal UInt32 BrushIndex;
			internal PenData Data;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
		internal struct ColorRecord
		{
			internal RgbColor Color;
		}

		/// <summary>
		/// A 16-byte bounding rectangle followed by a 32-bit count, 20 bytes in all; RegionData and
		/// RegionInfo have exactly this layout.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
		internal struct RegionHeader
		{
			internal IntRect Bounds;
			internal UInt32 Count;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
		internal struct RegionData
		{
			internal IntRect Bounds;
			internal UInt32 Count;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
		internal struct RegionInfo
		{
			internal IntRect Bounds;
			internal UInt32 Count;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
		internal struct IntPointRecord
		{
			internal IntPoint Point;
		}

		/// <summary>
		/// The 8-byte prefix of each record the converter receives. Size covers the whole record
		/// including these 8 bytes, so the converter passes Size - 8 as the payload length and
		/// treats Size 8 as a record with no payload.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
		internal struct RecordHeader
		{
			internal UInt32 Type;
			internal UInt32 Size;
		}

		/// <summary>
		/// Unlike IntPoint, both coordinates here are unsigned.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
		internal struct PointRecord
		{
			internal UInt32 X;
			internal UInt32 Y;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 24, CharSet = CharSet.Unicode)]
		internal struct RecordHandlers
		{
			internal TransformMatrix Matrix;
			internal GraphicsMode Mode;
		}

		internal enum GraphicsMode : uint
		{
			Value1 = 1,
			Value2 = 2,
			Value3 = 3,
			Value4 = 4
		}

		/// <summary>
		/// Read as a raw 32-bit code into DeviceContextRecord.RasterOperation; a value outside the
		/// listed members passes through unnamed.
		/// </summary>
		internal enum NamedColor : uint
		{
			Color1 = 0x00000042,
			Color2 = 0x00550009,
			Color3 = 0x00C000CA,
			Color4 = 0x00BB0226,
			Color5 = 0x00330008,
			Color6 = 0x001100A6,
			Color7 = 0x005A0049,
			Color8 = 0x00FB0A09,
			Color9 = 0x008800C6,
			Color10 = 0x00CC0020,
			Color11 = 0x00440328,
			Color12 = 0x00660046,
			Color13 = 0x00EE0086,
			Color14 = 0x00FF0062,
			Color15 = 0x00F00021,
			Color16 = 0x00A000C9
		}

		/// <summary>
		/// Fields follow one another with no gaps: 16 + 16 + 4 + 4 + 4 + 24 + 4 + 20 bytes, 92 in
		/// all.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
		internal struct DeviceContextRecord
		{
			internal IntRect Bounds;
			internal IntBox Extent;
			internal NamedColor RasterOperation;
			internal Int32 XSrc;
			internal Int32 YSrc;
			internal TransformMatrix Transform;
			internal RgbColor Background;
			internal UInt32 Stage;
			internal UInt32 Count;
			internal UInt32 Mapping;
			internal UInt32 Brush;
			internal UInt32 Pen;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
		internal struct FrameRecord
		{
			/// <summary>
			/// Wraps BitmapRecord with nothing added, so both take the same 80 bytes.
			/// </summary>
			internal BitmapRecord Header;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
		internal struct BitmapRecord
		{
			internal IntRect Bounds;
			internal IntRect Frame;
			internal UInt32 Width;
			internal UInt32 Height;
			internal UInt32 Planes;
			internal UInt32 BitsPerPixel;
			internal UInt16 Compression;
			internal UInt16 ColorUsage;
			internal UInt32 ImageSize;
			internal UInt32 XPixelsPerMeter;
			internal UInt32 YPixelsPerMeter;
			internal PointRecord Origin;
			internal PointRecord Size;
		}

		/// <summary>
		/// Declared out of numeric order, but the converter matches on values, so member order has
		/// no effect. Op12 and Op13 open and close a group, and Op14 to Op16 act on the current
		/// group.
		/// </summary>
		internal enum PathOperation : uint
		{
			Op12 = 12,
			Op14 = 14,
			Op15 = 15,
			Op13 = 13,
			Op16 = 16
		}

		/// <summary>
		/// The converter reads this 12-byte prefix of a comment record, checks Identifier and then
		/// dispatches on Operation; it does not read DataSize.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
		internal struct PathRecord
		{
			internal UInt32 DataSize;
			internal UInt32 Identifier;
			internal PathOperation Operation;
		}

		internal enum FillMode : int
		{
			Mode0 = 0,
			Mode1 = 1,
			Mode2 = 2
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
		internal struct PolygonRecord
		{
			internal UInt32 BrushIndex;
			internal FillMode Mode;
			internal UInt32 BmiOffset;
			internal UInt32 Length;
			internal UInt32 BitsOffset;
			internal UInt32 BitsSize;
		}

		/// <summary>
		/// Two bytes wide, matching the UInt16-sized slot it fills in LogPenRecord.
		/// </summary>
		internal enum PenStyle : ushort
		{
			Solid = 0,
			Dash = 1,
			Dot = 4,
			DashDot = 8,
			DashDotDot = 16,
			Null = 24,
			InsideFrame = 32
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
		internal struct LogPenRecord
		{
			internal UInt32 Header;
			internal Int32 Width;
			internal Int32 Height;
			internal UInt16 Flags;
			internal PenStyle BitCount;
			internal UInt32 Color;
			internal UInt32 Brush;
			internal Int32 X;
			internal Int32 Y;
			internal UInt32 Count;
			internal UInt32 Length;
		}

		internal enum ObjectClass : int
		{
			Class0 = 0,
			Class1 = 1,
			Class2 = 2,
			Class3 = 3,
			Class4 = 4,
			Class5 = 5,
			Class6 = 6,
			Class7 = 7,
			Class8 = 8,
			Class9 = 9
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
		internal struct PathBounds
		{
			internal IntRect Bounds;
			internal UInt32 PolygonCount;
			internal UInt32 PointCount;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
		internal struct FrameInfo
		{
			internal IntRect Bounds;
			internal UInt32 PointCount;
		}

		/// <summary>
		/// The converter handles only Flag5 specially: it archives the current clip path and starts
		/// a new one.
		/// </summary>
		internal enum ModeFlag : uint
		{
			Flag1 = 1,
			Flag2 = 2,
			Flag3 = 3,
			Flag4 = 4,
			Flag5 = 5
		}

		/// <summary>
		/// Nested.Extent.CountRects is used as the rectangle count of a clip region record.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
		internal struct DrawRecord
		{
			/// <summary>
			/// Count and Mode take 8 bytes and the nested extent 32, so the whole header is 40
			/// bytes; the converter reads the clip rectangles starting right after it.
			/// </summary>
			internal UInt32 Count;
			internal ModeFlag Mode;
			internal NestedRecord Nested;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
		internal struct NestedRecord
		{
			internal ExtentRecord Extent;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
		internal struct ExtentRecord
		{
			/// <summary>
			/// Four 32-bit counts and sizes, then a 16-byte bounds rectangle, 32 bytes in all. The
			/// converter reads only CountRects, as an upper bound on the number of rectangles.
			/// </summary>
			internal UInt32 Size;
			internal UInt32 Type;
			internal UInt32 CountRects;
			internal UInt32 RgnSize;
			internal IntRect Bounds;
		}
	}
}
