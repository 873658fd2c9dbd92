// The example: paints an SVG file into a PNG, or turns an EMF file into SVG text.
//   example in.svg out.png [width height]
//   example in.emf out.svg
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

static class Program
{
	[DllImport("gdi32.dll")]
	static extern IntPtr SetEnhMetaFileBits(uint size, byte[] bytes);

	[DllImport("gdi32.dll")]
	static extern bool DeleteEnhMetaFile(IntPtr metafile);

	static int Main(string[] args)
	{
		if (args.Length < 2)
		{
			Console.Error.WriteLine("usage: example in.svg out.png [width height] | example in.emf out.svg");
			return 2;
		}

		if (args[0].EndsWith(".emf", StringComparison.OrdinalIgnoreCase))
		{
			byte[] bytes = File.ReadAllBytes(args[0]);
			IntPtr metafile = SetEnhMetaFileBits((uint)bytes.Length, bytes);
			if (metafile == IntPtr.Zero)
			{
				Console.Error.WriteLine("not an enhanced metafile: " + args[0]);
				return 1;
			}

			string text;
			new NorvoZo.SVG(metafile, 96).Save(out text);
			DeleteEnhMetaFile(metafile);
			File.WriteAllText(args[1], text);
			return 0;
		}

		int width = args.Length > 3 ? int.Parse(args[2]) : 400;
		int height = args.Length > 3 ? int.Parse(args[3]) : 300;

		using (FileStream stream = File.OpenRead(args[0]))
		{
			NorvoZo.SVG svg = new NorvoZo.SVG(stream);
			RectangleF canvas = svg.GetBounds(new RectangleF(0, 0, width, height));

			using (Bitmap bitmap = new Bitmap((int)Math.Ceiling(canvas.Width), (int)Math.Ceiling(canvas.Height)))
			{
				using (Graphics graphics = Graphics.FromImage(bitmap))
					svg.Paint(graphics, new RectangleF(0, 0, bitmap.Width, bitmap.Height));

				bitmap.Save(args[1], ImageFormat.Png);
			}
		}

		return 0;
	}
}
