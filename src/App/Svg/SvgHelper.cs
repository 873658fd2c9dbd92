namespace App.Svg
{
	using System;
	using System.Drawing;
	using System.Drawing.Imaging;
	using System.Runtime.InteropServices;
	using System.Xml;

	/// <summary>
	/// Reads SVG documents and converts their values: lengths, view boxes and the pixels of bitmaps.
	/// </summary>
	internal static partial class SvgHelper
	{
		#region Public Methods

		/// <summary>
		/// Loads the document and returns its root <i>&lt;svg&gt;</i> element.
		/// </summary>
		/// <param name="reader">The reader of the XML data.</param>
		/// <param name="document">The loaded document.</param>
		/// <returns>The root <i>&lt;svg&gt;</i> element, or null when the stream yields none.</returns>
		internal static XmlElement LoadRootElement(XmlTextReader reader, out XmlDocument document)
		{
			document = new XmlDocument();

			try
			{
				document.Load(reader);
			}
			catch (XmlException)
			{
				return null;
			}

			XmlElement root = document.DocumentElement;

			return (root != null && root.LocalName == "svg") ? root : null;
		}

		/// <summary>
		/// Converts a length to pixels at 96 DPI.
		/// </summary>
		/// <param name="length">The length.</param>
		/// <param name="reference">The value that a percentage refers to.</param>
		/// <param name="fontSize">The font size that em and ex refer to.</param>
		internal static float ToPixels(Length length, float reference, float fontSize)
		{
			float value = length.Value;

			switch (length.Unit)
			{
				case Length.LengthUnit.In:
					return value * 96f;
				case Length.LengthUnit.Cm:
					return value * 96f / 2.54f;
				case Length.LengthUnit.Mm:
					return value * 96f / 25.4f;
				case Length.LengthUnit.Pt:
					return value * 96f / 72f;
				case Length.LengthUnit.Pc:
					return value * 16f;
				case Length.LengthUnit.Em:
					return value * fontSize;
				case Length.LengthUnit.Ex:
					return value * fontSize / 2f;
				case Length.LengthUnit.Percent:
					return value * reference / 100f;
				default:
					return value;
			}
		}

		/// <summary>
		/// Converts a segment length to pixels at 96 DPI.
		/// </summary>
		/// <param name="length">The segment length.</param>
		/// <param name="reference">The value that a percentage refers to.</param>
		/// <param name="fontSize">The font size that em and ex refer to.</param>
		internal static float ToPixels(StyleLength length, float reference, float fontSize)
		{
			return ToPixels(length.Amount, reference, fontSize);
		}

		/// <summary>
		/// Parses a <i>viewBox</i>: four numbers split by spaces and/or commas.
		/// </summary>
		/// <param name="value">The <i>viewBox</i> value.</param>
		/// <returns>The view box, or an empty rectangle where there are not four numbers.</returns>
		internal static RectangleF ParseViewBox(string value)
		{
			string[] items = value.Split(new[] { ',', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

			if (items.Length != 4)
				return RectangleF.Empty;

			return new RectangleF(StyleParser.ParseFloat(items[0]), StyleParser.ParseFloat(items[1]),
				StyleParser.ParseFloat(items[2]), StyleParser.ParseFloat(items[3]));
		}

		/// <summary>
		/// Gets the pixels of a bitmap as 32-bit BGRA bytes with premultiplied alpha, row after row.
		/// </summary>
		/// <param name="bitmap">The bitmap.</param>
		internal static byte[] GetPixelBytes(Bitmap bitmap)
		{
			int rowLength = bitmap.Width * 4;
			byte[] bytes = new byte[rowLength * bitmap.Height];

			BitmapData data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height),
				ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);

			for (int y = 0; y < bitmap.Height; y++)
				Marshal.Copy(data.Scan0 + y * data.Stride, bytes, y * rowLength, rowLength);

			bitmap.UnlockBits(data);

			for (int i = 0; i < bytes.Length; i += 4)
			{
				int alpha = bytes[i + 3];
				bytes[i] = (byte)((bytes[i] * alpha + 127) / 255);
				bytes[i + 1] = (byte)((bytes[i + 1] * alpha + 127) / 255);
				bytes[i + 2] = (byte)((bytes[i + 2] * alpha + 127) / 255);
			}

			return bytes;
		}

		/// <summary>
		/// Creates a bitmap from 32-bit BGRA bytes with premultiplied alpha, row after row.
		/// </summary>
		/// <param name="bytes">The pixels.</param>
		/// <param name="width">The width of the bitmap.</param>
		/// <param name="height">The height of the bitmap.</param>
		internal static Bitmap CreateBitmap(byte[] bytes, int width, int height)
		{
			int rowLength = width * 4;
			byte[] straight = new byte[rowLength * height];

			for (int i = 0; i < straight.Length; i += 4)
			{
				int alpha = bytes[i + 3];
				if (alpha > 0)
				{
					straight[i] = (byte)Math.Min(255, (bytes[i] * 255 + alpha / 2) / alpha);
					straight[i + 1] = (byte)Math.Min(255, (bytes[i + 1] * 255 + alpha / 2) / alpha);
					straight[i + 2] = (byte)Math.Min(255, (bytes[i + 2] * 255 + alpha / 2) / alpha);
					straight[i + 3] = (byte)alpha;
				}
			}

			Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
			BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height),
				ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);

			for (int y = 0; y < height; y++)
				Marshal.Copy(straight, y * rowLength, data.Scan0 + y * data.Stride, rowLength);

			bitmap.UnlockBits(data);

			return bitmap;
		}

		/// <summary>
		/// Creates a black bitmap whose alpha is one byte of each BGRA pixel of another.
		/// </summary>
		/// <param name="bitmap">The source bitmap.</param>
		/// <param name="rank">Which byte: Rank3 is the alpha.</param>
		internal static Bitmap ToAlphaBitmap(Bitmap bitmap, Rank rank)
		{
			byte[] bytes = GetPixelBytes(bitmap);
			byte[] alpha = new byte[bytes.Length];

			for (int i = 0; i < bytes.Length; i += 4)
				alpha[i + 3] = bytes[i + (int)rank];

			return CreateBitmap(alpha, bitmap.Width, bitmap.Height);
		}
		#endregion
	}
}
