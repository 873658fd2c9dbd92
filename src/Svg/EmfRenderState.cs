namespace Svg
{
	using System;
	using System.Collections.Generic;
	using System.Drawing;
	using System.Drawing.Imaging;
	using System.Globalization;
	using System.Runtime.InteropServices;
	using System.Text;
	using static NorvoZo.Export.Structs;

	/// <summary>
	/// Represents an SVG colored <i>brush</i> element.
	/// </summary>
	/// <seealso href="https://w3c.github.io/svgwg/svg2-draft/painting.html#SolidColorElement">SVG 2 Painting: Filling, Stroking and Marker Symbols</seealso>
	internal class EmfRenderState
	{
		#region Fields
		/// <summary>
		/// Color for filling the EMF canvas.
		/// </summary>
		private Color fillColor;

		/// <summary>
		/// Specifies whether the color set by <see cref="SetTextColor" /> should be used.
		/// </summary>
		private bool usesTextColor;

		/// <summary>
		/// Color for filling dynamic text in the EMF canvas.
		/// </summary>
		private Color textColor;

		/// <summary>
		/// List of GDI+ objects that are currently held in the internal metafile.
		/// </summary>
		private readonly Dictionary<uint, BrushEntry> objects = new Dictionary<uint, BrushEntry>();

		/// <summary>
		/// Scale factor of the EMF canvas.
		/// </summary>
		private PointF worldScale = new PointF(1.0f, 1.0f);

		/// <summary>
		/// The index of the brush that was selected last.
		/// </summary>
		private int selectedBrush = -1;

		/// <summary>
		/// Current Cumulative bounding box of all drawing operations.
		/// </summary>
		private RectangleF bounds = RectangleF.Empty;
		#endregion

		#region Constructors and Destructors
		/// <summary>
		/// Initializes a new instance of the <see cref="EmfRenderState" /> class.
		/// </summary>
		internal EmfRenderState()
		{
			// Registering stock objects
			objects.Add(0x80000000, new BrushEntry(Color.White, BrushEntry.BrushKind.Solid));
			// These keys are ordinary dictionary entries: RemoveBrush can delete them, and adding
			// the same key again throws.
			objects.Add(0x80000001, new BrushEntry(Color.FromArgb(192, 192, 192), BrushEntry.BrushKind.Solid));
			objects.Add(0x80000002, new BrushEntry(Color.Gray, BrushEntry.BrushKind.Solid));
			objects.Add(0x80000003, new BrushEntry(Color.FromArgb(64, 64, 64), BrushEntry.BrushKind.Solid));
			objects.Add(0x80000004, new BrushEntry(Color.Black, BrushEntry.BrushKind.Solid));
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="EmfRenderState" /> class.
		/// </summary>
		/// <param name="color">Default fill color.</param>
		/// <param name="scaleFactor">Scale factor.</param>
		internal EmfRenderState(Color color, PointF scaleFactor) : this()
		{
			// Register default color
			fillColor = color;
			// With the parameterless constructor fillColor stays default(Color), whose alpha is 0,
			// so ToSvgFillAttribute would emit fill-opacity="0" until a brush is selected.
			worldScale = scaleFactor;
		}
		#endregion

		#region Public Properties

		/// <summary>
		/// Gets or sets the current scale factor.
		/// </summary>
		/// <value>
		/// The current scale factor.
		/// </value>
		internal PointF WorldScale
		{
			get { return worldScale; }
			set { worldScale = value; }
		}

		/// <summary>
		/// Gets or sets the value indicating whether the color set by <see cref="SetTextColor" /> is used.
		/// </summary>
		/// <value>
		///   <c>true</c> if that color is used; otherwise, <c>false</c>.
		/// </value>
		internal bool UsesTextColor
		{
			get { return usesTextColor; }
			set { usesTextColor = value; }
		}

		/// <summary>
		/// Gets the cumulative bounding box of all drawing instances.
		/// </summary>
		/// <value>
		/// The current cumulative bounding box of all drawing instances.
		/// </value>
		internal RectangleF Bounds
		{
			get { return bounds; }
		}
		#endregion

		#region Public Methods

		/// <summary>
		/// Computes the bounding box from an EMF record.
		/// </summary>
		/// <param name="emfDataPointer">Pointer to EMF data block in memory.</param>
		internal void ComputeBounds(nint emfDataPointer)
		{
			// Each call replaces bounds with this record's scaled, normalized header bounds;
			// nothing is accumulated across records.
			var record = (FrameRecord)Marshal.PtrToStructure(emfDataPointer, typeof(FrameRecord));
			bounds = record.Header.Bounds.Scale(this.worldScale).Normalize();
		}

		/// <summary>
		/// Registers a brush whose alpha value is derived from a monochrome bitmap.
		/// </summary>
		/// <param name="emfDataPointer">Pointer to EMF data block in memory.</param>
		internal void AddPatternBrush(IntPtr emfDataPointer)
		{
			var brushRecord = (PolygonRecord)Marshal.PtrToStructure(emfDataPointer, typeof(PolygonRecord));
			const int width = 1;
			// Offsets in the record are applied after subtracting this header size, so they count
			// from 8 bytes before emfDataPointer.
			const int recordHeaderSize = 0x00000008;

			var info = (LogPenRecord)Marshal.PtrToStructure(
				emfDataPointer + (int)brushRecord.BmiOffset - recordHeaderSize, typeof(LogPenRecord)
			);
			var setBitCount = 0;

			// Nothing is registered unless BitCount equals this value; other bitmaps are skipped.
			if (info.BitCount == PenStyle.Dash)
			{
				// The row stride rounds bits per row up to a multiple of 32 and converts it to
				// bytes: 10 pixels at 1 bit give 32 bits, so 4 bytes.
				var alignedWidth = (info.Width * (ushort)info.BitCount + 31 & ~31) >> 3;
				var pixel = emfDataPointer + (int)brushRecord.BitsOffset - recordHeaderSize;
				// Only the first byte of each row is read, and bit w is tested from the least
				// significant end, so at most 8 pixels per row are counted.
				for (var h = 0; h < brushRecord.BitsSize; h += alignedWidth)
				{
					var bits = (byte)Marshal.PtrToStructure(pixel + h * width, typeof(byte));
					for (var w = 0; w < info.Width; w++)
					{
						if ((bits & (1 << w)) > 0)
							setBitCount++;
					}
				}
				// Alpha falls as the share of set bits rises: 16 set bits out of 8×8 gives 256 −
				// 64 = 192. No set bits gives 256, capped to 255; all bits set gives 0.
				AddAlphaBrush(brushRecord.BrushIndex, (short)Math.Min(255.0, 256.0 - ((double)setBitCount / (info.Width * info.Height)) * 256));
			}
		}

		/// <summary>
		/// Sets the text color.
		/// </summary>
		/// <param name="emfDataPointer">Pointer to EMF data block in memory.</param>
		internal void SetTextColor(nint emfDataPointer)
		{
			var record = (ColorRecord)Marshal.PtrToStructure(emfDataPointer, typeof(ColorRecord));

			// From here the text color replaces the fill color in output until the next successful
			// SelectBrush.
			textColor = record.Color.ToColor();
			usesTextColor = true;
		}

		/// <summary>
		/// Registers a brush SVG <i>solid-color</i> element.
		/// </summary>
		/// <param name="emfDataPointer">Pointer to EMF data block in memory.</param>
		internal void AddBrush(nint emfDataPointer)
		{
			var record = (PenRecord)Marshal.PtrToStructure(emfDataPointer, typeof(PenRecord));

			// EmfPlusBrushTypeSolidColor
			if (record.Data.Style == 0)
			{
				// Only style 0 is registered; other styles are ignored, so a later SelectBrush on
				// that index does nothing. Reusing an index still held throws, because
				// Dictionary.Add rejects duplicates.
				objects.Add(record.BrushIndex,
					new BrushEntry(record.Data.Color.ToColor(), BrushEntry.BrushKind.Solid)
				);
			}
		}

		/// <summary>
		/// Selects an SVG brush.
		/// </summary>
		/// <param name="emfDataPointer">Pointer to EMF data block in memory.</param>
		internal void SelectBrush(nint emfDataPointer)
		{
			var index = (uint)Marshal.PtrToStructure(emfDataPointer, typeof(uint));

			// An unknown index is ignored and the previous fill stays in effect.
			if (objects.ContainsKey(index))
			{
				var obj = objects[index];
				// EmfPlusObjectTypeBrush
				if (obj.Kind == BrushEntry.BrushKind.Solid)
				{
					fillColor = (Color)obj.Value;
					selectedBrush = (int)index;
					// Selecting a brush switches output back from the text color to this fill.
					usesTextColor = false;
				}
			}
		}

		/// <summary>
		/// Deletes an SVG brush.
		/// </summary>
		/// <param name="emfDataPointer">Pointer to EMF data block in memory.</param>
		internal bool RemoveBrush(nint emfDataPointer)
		{
			var index = (uint)Marshal.PtrToStructure(emfDataPointer, typeof(uint));

			if (objects.ContainsKey(index))
			{
				// Clearing selectedBrush makes later pattern brushes register nothing. fillColor
				// keeps the last selected color.
				objects.Remove(index);
				if (this.selectedBrush == (int)index)
					this.selectedBrush = -1;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Handles transformations in EMF.
		/// </summary>
		/// <param name="emfDataPointer">Pointer to EMF data block in memory.</param>
		/// <param name="type">Enumerated constant that indicates the record type.</param>
		internal void ApplyWorldTransform(nint emfDataPointer, EmfPlusRecordType type)
		{
			var transMatrix = ((RecordHandlers)Marshal.PtrToStructure(
					emfDataPointer, typeof(RecordHandlers)
				)).Matrix;

			// Only the M11 and M22 scale terms are tracked; rotation, shear and translation are
			// ignored. Modify and Multiply multiply the current scale, while Set replaces it: from
			// (2, 2), M11 = 0.5 gives 1 or 0.5 respectively.
			var scaleFactor = worldScale;

			switch (type)
			{
				// EmfPlusRecordTypeModifyWorldTransform
				case EmfPlusRecordType.EmfModifyWorldTransform:
					scaleFactor.X *= transMatrix.M11;
					scaleFactor.Y *= transMatrix.M22;
					break;
				// EmfPlusRecordTypeSetWorldTransform
				case EmfPlusRecordType.SetWorldTransform:
					scaleFactor.X = transMatrix.M11;
					scaleFactor.Y = transMatrix.M22;
					break;
				// EmfPlusRecordTypeMultiplyWorldTransform
				case EmfPlusRecordType.MultiplyWorldTransform:
					scaleFactor.X *= transMatrix.M11;
					scaleFactor.Y *= transMatrix.M22;
					break;
			}

			// Other record types leave the scale unchanged.
			worldScale = scaleFactor;
		}

		/// <summary>
		/// Gets the XML markup representation of the current fill attribute.
		/// </summary>
		/// <returns>The XML string representation of the <i>fill</i> attribute.</returns>
		internal string ToSvgFillAttribute()
		{
			// Produces for example fill="rgb(255,0,0)" fill-opacity="0.5".
			var strAppend = new StringBuilder("fill=\"rgb(");

			var color = this.usesTextColor ? this.textColor : this.fillColor;
			strAppend.Append(color.R.ToString() + ","
				+ color.G.ToString() + ","
				+ color.B.ToString() + ")\""
			);

			// Opacity is written only for the fill color and only below 255. en-US keeps "." as
			// the decimal separator: A = 128 gives about 0.502.
			if (!usesTextColor && color.A < 255)
			{
				strAppend.Append(" fill-opacity=\""
					+ (color.A / 255.0f).ToString(new CultureInfo("en-US"))
					+ "\""
				);
			}

			return strAppend.ToString();
		}

		/// <summary>
		/// Gets the XML markup representation of the current fill attribute.
		/// </summary>
		/// <returns>The XML string representation of the <i>style</i> attribute.</returns>
		internal string ToSvgStyleAttribute()
		{
			// Produces style="fill:rgb(r,g,b)" with no opacity, even when the fill is translucent.
			var strAppend = new StringBuilder("style=\"fill:rgb(");

			var color = this.usesTextColor ? this.textColor : this.fillColor;

			strAppend.Append(color.R.ToString() + ","
				+ color.G.ToString() + ","
				+ color.B.ToString() + ")\""
			);

			return strAppend.ToString();
		}
		#endregion

		#region Private Methods

		/// <summary>
		/// Registers a uniform brush SVG <i>solid-color</i> element.
		/// </summary>
		/// <param name="brushIndex">Index of the brush to register.</param>
		/// <param name="colorAlpha">An alpha value.</param>
		private void AddAlphaBrush(uint brushIndex, short colorAlpha)
		{
			// Register brush with alpha channel
			if (selectedBrush != -1)
			{
				// A pattern brush copies the RGB of the currently selected solid brush; with none
				// selected nothing is registered. A duplicate brushIndex makes Add throw.
				if (objects.ContainsKey((uint)selectedBrush))
				{
					var obj = objects[(uint)selectedBrush];
					// EmfPlusObjectTypeBrush
					if (obj.Kind == BrushEntry.BrushKind.Solid)
					{
						var sourceColor = (Color)obj.Value;

						objects.Add(brushIndex,
							new BrushEntry(Color.FromArgb(colorAlpha, sourceColor), BrushEntry.BrushKind.Solid)
						);
					}
				}
			}
		}
		#endregion
	}

	/// <summary>
	/// Represents a GDI+ object to be processed.
	/// </summary>
	internal class BrushEntry
	{
		#region Fields
		/// <summary>
		/// Object type.
		/// </summary>
		private readonly BrushEntry.BrushKind kind;

		/// <summary>
		/// Object instance.
		/// </summary>
		private readonly object value;
		#endregion

		#region Constructors and Destructors
		/// <summary>
		/// Initializes a new instance of the <see cref="BrushEntry" /> class.
		/// </summary>
		/// <param name="brush">Brush object.</param>
		/// <param name="type">Object type.</param>
		internal BrushEntry(object brush, BrushEntry.BrushKind type)
		{
			// SelectBrush and AddAlphaBrush cast the value to Color, so Solid entries must hold a
			// Color.
			this.value = brush;
			this.kind = type;
		}

		/// <summary>
		/// Type of an EMF+ object.
		/// </summary>
		internal enum BrushKind
		{
			/// <summary>
			/// Solid brush object.
			/// </summary>
			Solid,
		}
		#endregion

		#region Public Properties

		/// <summary>
		/// Gets the brush object.
		/// </summary>
		/// <value>
		/// The brush object.
		/// </value>
		internal object Value
		{
			get { return this.value; }
		}

		/// <summary>
		/// Gets the value indicating the type of the current object instance.
		/// </summary>
		/// <value>
		/// Specifies the type of the current object instance.
		/// </value>
		internal BrushEntry.BrushKind Kind
		{
			get { return this.kind; }
		}
		#endregion
	}
}
