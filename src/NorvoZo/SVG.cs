namespace NorvoZo
{
	using System;
	using System.Drawing;
	using System.IO;
	using System.Xml;

#region Public Classes

	/// <summary>
	/// Represents a scalable vector graphic (SVG).
	/// </summary>
	public class SVG
	{
		/// <summary>
		/// Stays null when the stream yields no root element.
		/// </summary>
		App.Svg.SvgDocument m_document;
		IntPtr m_hMetafile;

		bool m_bFitToCanvas = true;
		float m_fltDPI = 96.0f;

		#region Constructors and Destructors

		/// <summary>
		/// Constructs a new instance of the SVG class.
		/// </summary>
		/// <param name="stream">
		/// The System.IO.Stream - typically a FileStream - containing the XML data.
		/// </param>
		public SVG(Stream stream)
		{
			XmlDocument document;

			XmlTextReader reader = new XmlTextReader(stream);
			// With no resolver, external DTDs and entities named by the document are not fetched.
			reader.XmlResolver = null;

			XmlElement svgElement = 
				App.Svg.SvgHelper.LoadRootElement(reader, out document);

			if (svgElement != null)
			{
                m_document = new App.Svg.SvgDocument(svgElement, new ImageProvider.ImageSetting());

				App.Svg.SvgHelper.ReadDefinitions(m_document, svgElement);
			}
		}

		/// <summary>
		/// Constructs a new instance of the SVG class.
		/// </summary>
		/// <param name="hMetafile">
		/// The handle to the EMF record.
		/// </param>
		/// <param name="dpi">
		/// The DPI value of the image.
		/// </param>
		[Obsolete("This constructor is deprecated and will be removed in a future version.")] 
		public SVG(IntPtr hMetafile, float dpi)
		{
			m_hMetafile = hMetafile;
			m_fltDPI = dpi;
		}

		#endregion

		#region Properties

		/// <summary>
		/// If set to true, the SVG will automatically scale to fit the canvas.
		/// </summary>
		public bool FitToCanvas
		{
			get{ return m_bFitToCanvas; }
			set{ m_bFitToCanvas = value; }
		}

		/// <summary>
		/// Indicates whether the <see cref="NorvoZo.ImageProvider"/>
		/// object is capable of applying image processing effects.
		/// </summary>
		[Obsolete("This property is deprecated and will be removed in a future version.")] 
		public bool AppliesImageProcessing
		{
			get
			{
				return false;
			}
		}

		#endregion

		#region GetBounds

		/// <summary>
		/// Calculates the desired bounding box of the image.
		/// </summary>
		/// <param name="viewPort">
		/// An array represents the viewport. 
		/// This array contains the left, top, right and bottom coordinates.
		/// </param>
		/// <param name="bounds">
		/// An array that will be filled with the desired bounds. 
		/// This array contains the left, top, right and bottom coordinates.
		/// </param>
		[Obsolete("This method is deprecated and will be removed in a future version.")] 
		public void GetBounds(ref int[] viewPort, ref int[] bounds)
		{
			if (viewPort != null && viewPort.Length >= 4 &&
				bounds != null && bounds.Length >= 4)
			{
				int x = viewPort[0];
				int y = viewPort[1];
				// The array holds edges, not sizes: {10, 20, 110, 70} gives a 100x50 viewport.
				int w = viewPort[2] - viewPort[0];
				int h = viewPort[3] - viewPort[1];

				// A zero or negative extent leaves bounds unchanged.
				if (w > 0 && h > 0)
				{
					RectangleF bRect = new RectangleF(
						(float)x, (float)y, (float)w, (float)h);

					RectangleF rect = GetBounds(bRect);

					// Left and top are rounded, but right and bottom are rounded up, so the
					// integer box never cuts off a fractional far edge. A right edge of 100.2
					// becomes 101.
					bounds[0] = (int) Math.Round(rect.Left);
					bounds[1] = (int) Math.Round(rect.Top);
					bounds[2] = (int) Math.Ceiling(rect.Right);
					bounds[3] = (int) Math.Ceiling(rect.Bottom);
				}
			}
		}

		/// <summary>
		/// Gets the desired bounding box of the image.
		/// </summary>
		/// <param name="viewPort">
		/// The bounding box without desired bounds.
		/// </param>
		public RectangleF GetBounds(RectangleF viewPort)
		{
			SizeF bounds = viewPort.Size;

			SizeF? srcImageSize = (m_document.ViewBoxRect != null) ? 
				m_document.ViewBoxRect.Value.Size : (SizeF?)null;
		
			if (m_document.HasWidth || m_document.HasHeight)
			{
				// default aspect + width/height specified
				float desWidth = 0;
				float desHeight = 0;

				// Percentages resolve against the viewport width, and 16 is passed as the font
				// size.
				if (m_document.HasWidth)
					desWidth = App.Svg.SvgHelper.ToPixels(
						new App.Svg.Length(m_document.WidthAttribute), bounds.Width, 16);

				if (m_document.HasHeight)
					desHeight = App.Svg.SvgHelper.ToPixels(
						new App.Svg.Length(m_document.HeightAttribute), bounds.Height, 16);
				
				// A missing width comes from the height and the viewBox proportions. With viewBox
				// 100x50 and height 100 the scale is 2, so the width is 200.
				if (!m_document.HasWidth)
				{
					if (m_document.ViewBoxRect != null)
					{
						float scale =
							desHeight / srcImageSize.Value.Height;

						desWidth = srcImageSize.Value.Width * scale;
					}
					else
						desWidth = viewPort.Width;
				}

				if (!m_document.HasHeight)
				{
					if (srcImageSize != null)
					{
						float scale =
							desWidth / srcImageSize.Value.Width;

						desHeight = srcImageSize.Value.Height * scale;
					}
					else
						desHeight = viewPort.Height;
				}

				// The smaller of the two scale factors wins, so the result fits the viewport on
				// both axes. A viewport of 400x300 and a size of 200x100 give min(2, 3) = 2, so
				// the size becomes 400x200.
				if (m_bFitToCanvas)
				{
					// The destination image should be as large as possible 
					// (up to the biggest dimensions of the destination viewport) 
					// while maintaining the specified aspect ratio 
					// (if attribute preserveAspectRatio is not none).
					
					float scaleX = viewPort.Width / desWidth;
					float scaleY = viewPort.Height / desHeight;

					float fScale = Math.Min(scaleX, scaleY);

					if (m_document.HasWidth)
						desWidth *= fScale;

					if (m_document.HasHeight)
						desHeight *= fScale;
				}

				bounds = new SizeF(desWidth, desHeight);
			}
            else if (srcImageSize != null)
			{
				float scaleX = m_bFitToCanvas ? 
					viewPort.Width / srcImageSize.Value.Width : 1;

				float scaleY = m_bFitToCanvas ? 
					viewPort.Height / srcImageSize.Value.Height : 1;

				float scale = Math.Min(scaleX, scaleY);

				bounds = new SizeF(
					srcImageSize.Value.Width * scale,
					srcImageSize.Value.Height * scale); 
			}

			PointF location = new PointF(viewPort.X, viewPort.Y);
			// The image is centred on an axis unless fitting is off and that dimension was given
			// explicitly. A 150 high image in a 300 high viewport moves down by 75.
			location.X += !m_bFitToCanvas && m_document.HasWidth ? 
				0 : (viewPort.Width / 2) - (bounds.Width / 2);
			location.Y += !m_bFitToCanvas && m_document.HasHeight ? 
				0 : (viewPort.Height / 2) - (bounds.Height / 2);

			return new RectangleF(location, bounds);
		}
		#endregion

		#region Paint

		/// <summary>
		/// Paints the SVG to a <see cref="System.Drawing.Graphics"/> 
		/// object with the entire SVG bounding box.
		/// </summary>
		/// <param name="g">
		/// The reference to a <see cref="System.Drawing.Graphics"/> object.
		/// </param>
		/// <param name="viewPort">
		/// The bounding box points in pixels.
		/// </param>
		public void Paint(Graphics g, RectangleF viewPort)
		{
			// Arrange runs before Render so that layout uses this viewport and fit setting.
			m_document.Arrange(viewPort, m_bFitToCanvas);

            m_document.Render(g, viewPort, true);

			// After each render the document's bitmaps are disposed and their slots set to null,
			// so a disposed bitmap cannot be reached through the array afterwards.
			for (int i = 0; i < m_document.BitmapCount; i++)
			{
				m_document.Bitmaps[i].Dispose();
				m_document.Bitmaps[i] = null;
			}
		}

		/// <summary>
		/// Paints the SVG to a Windows DC with the specified bounding box coordinates.
		/// </summary>
		/// <param name="viewPort">
		/// The bounding box points in pixels.
		/// </param>
		/// <param name="hDC">
		/// The handle to the Windows DC.
		/// </param>
		[Obsolete("This method is deprecated and will be removed in a future version.")] 
		public void Paint(IntPtr hDC, ref int[] viewPort)
		{
			// The caller keeps ownership of hDC, and only the Graphics wrapper is disposed here.
			using (Graphics g = Graphics.FromHdc(hDC))
			{
				if (g != null)
				{
					// Pixel units make the viewport coordinates device pixels.
					g.PageUnit = GraphicsUnit.Pixel;

					PaintViewPort(g, ref viewPort);
				}
			}
		}

		[Obsolete("This method is deprecated and will be removed in a future version.")] 
		private void PaintViewPort(Graphics g, ref int[] viewPort)
		{
			if (viewPort != null && viewPort.Length >= 4)
			{
				int x = viewPort[0];
				int y = viewPort[1];
				int w = viewPort[2] - viewPort[0];
				int h = viewPort[3] - viewPort[1];

				if (w > 0 && h > 0)
				{
					RectangleF bRect = new RectangleF(
						(float)x, (float)y, (float)w, (float)h);

					Paint(g, bRect);
				}
			}
		}

		#endregion

		#region SaveToStream

		/// <summary>
		/// Gets the SVG data as an XML-String.
		/// </summary>
		/// <param name="svg">
		/// A reference to the SVG-String.
		/// </param>
		public void Save(out string svg)
		{
			// Stays null unless a metafile handle was supplied. m_fltDPI is passed to the
			// converter.
			svg = null;

			if (m_hMetafile != IntPtr.Zero)
			{
				global::Svg.SvgEmfConverter converter = new global::Svg.SvgEmfConverter();

				svg = converter.ConvertToSvg(m_hMetafile, m_fltDPI);
			}
		}

		#endregion
	}
#endregion
}
