using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Globalization;
using NorvoZo;
using NorvoZo.ImageProvider;

namespace App.Svg {
	internal class SvgDocument
	{
		private Graphics graphics;
		private static readonly Regex urlReference = new Regex(@"#[^)]+");
		private Dictionary<string, IIdentifiable> defs = new Dictionary<string, IIdentifiable>();
		private RectangleF bounds, clipRect = RectangleF.Empty;
		private RectangleF? viewBox, viewBoxRect = null;
		private List<SvgElement> elements = new List<SvgElement>();
		private ViewBoxTransform transform;
		private float scale = 1;
		private Bitmap[] bitmaps = new Bitmap[0];
		private ImageSetting imageSettings = null;
		private int bitmapCount = 0;
		private string widthAttribute, heightAttribute;
		private bool hasWidth, hasHeight, clipToBounds = false;

		internal SvgDocument
			(XmlElement r, ImageSetting _is)
		{
			this.ReadAttributes(r, _is);
			this.Arrange(RectangleF.Empty, true);
		}

		internal SvgDocument
			(XmlElement r, RectangleF _r, Modes eU, EmfToSvg eV, ImageSetting _is)
		{
			this.ReadAttributes(r, _is);
			this.Arrange(_r, eU == Modes.Step4 && eV == EmfToSvg.Level4);
		}

		internal SvgDocument
			(Graphics g, XmlElement e, float f,
			PointF p, Modes eU, EmfToSvg eV)
		{
			this.graphics = g;

			String w = e.GetAttribute("width");
			String h = e.GetAttribute("height");

			if (w != String.Empty && h != String.Empty)
			{
				// special case: if both width and height are present, ignore the viewBox
				float wf = SvgHelper.ToPixels(new Length(w), g.ClipBounds.Width, 16);
				float hf = SvgHelper.ToPixels(new Length(h), g.ClipBounds.Height, 16);
				this.viewBox = new RectangleF(0, 0, wf, hf);
			}
			else
			{
				String vb = e.GetAttribute("viewBox");
				if (vb != String.Empty)
				{
					RectangleF vbo = SvgHelper.ParseViewBox(vb);
					this.viewBox = new RectangleF(0, 0, vbo.Width, vbo.Height);
				}
				else
					this.viewBox = RectangleF.Empty;
			}

			if (this.viewBox != null)
			{
				float sX = g.DpiX / 96f * f;
				float sY = g.DpiY / 96f * f;

				float wN = this.viewBox.Value.Width * sX;
				float hN = this.viewBox.Value.Height * sY;

				float xN = p.X - wN / 2f;
				float yN = p.Y - hN / 2f;

				this.bounds = new RectangleF(xN, yN, wN, hN);
			}

			this.transform = new ViewBoxTransform(this.viewBox, this.bounds, eU, eV);
		}

		internal List<SvgElement> Elements
		{
			get { return this.elements; }
		}

		internal RectangleF Bounds
		{
			get { return this.bounds; }
		}

		internal RectangleF ViewBox
		{
			get
			{
				if (this.viewBox == null) return RectangleF.Empty;
				return this.viewBox.Value;
			}
		}

		internal Graphics Graphics
		{
			get { return this.graphics; }
			set { this.graphics = value; }
		}

		internal Dictionary<string, IIdentifiable> Defs
		{
			get { return this.defs; }
		}

		internal ImageSetting ImageSettings
		{
			get { return this.imageSettings; }
		}

		internal RectangleF? ViewBoxRect
		{
			get { return this.viewBoxRect; }
		}

		internal float Scale
		{
			get { return this.scale; }
		}

		internal float[] TransformValues
		{
			get { return this.transform.Values; }
		}

		internal string WidthAttribute
		{
			get { return this.widthAttribute; }
		}

		internal string HeightAttribute
		{
			get { return this.heightAttribute; }
		}

		internal bool HasWidth
		{
			get { return this.hasWidth; }
		}

		internal bool HasHeight
		{
			get { return this.hasHeight; }
		}

		internal Bitmap[] Bitmaps
		{
			get { return this.bitmaps; }
		}

		internal int BitmapCount
		{
			get { return this.bitmapCount; }
			// Assigning and comparing in one expression: a new array is allocated only when the
			// count actually changes, and that drops every bitmap already held; setting the same
			// count keeps them.
			set { if (this.bitmapCount != (this.bitmapCount = value)) this.bitmaps = new Bitmap[this.bitmapCount]; }
		}

		internal bool ClipToBounds
		{
			get { return this.clipToBounds; }
			set { this.clipToBounds = value; }
		}

		private void ReadAttributes(XmlElement r, ImageSetting _is)
		{
			this.widthAttribute = r.GetAttribute("width");
			this.heightAttribute = r.GetAttribute("height");
			this.hasWidth = (this.widthAttribute != String.Empty);
			this.hasHeight = (this.heightAttribute != String.Empty);

			String vb = r.GetAttribute("viewBox");
			if (vb != String.Empty || (vb = r.GetAttribute("viewbox")) != String.Empty)
			{
				this.viewBoxRect = SvgHelper.ParseViewBox(vb);
			}

			this.imageSettings = _is;
		}

		internal void Arrange(RectangleF r, bool v)
		{
			this.bounds = r;

			if (!v && (this.hasWidth || this.hasHeight))
			{
				this.viewBox = this.GetSize(this.widthAttribute, this.heightAttribute, this.bounds);
				this.bounds = new RectangleF(this.viewBox.Value.X * this.imageSettings.ScaleFactor, this.viewBox.Value.Y * this.imageSettings.ScaleFactor,
					this.viewBox.Value.Width * this.imageSettings.ScaleFactor, this.viewBox.Value.Height * this.imageSettings.ScaleFactor);
			}
			else
				if (this.viewBoxRect != null)
				this.viewBox = new RectangleF(0, 0, this.viewBoxRect.Value.Width, this.viewBoxRect.Value.Height);
			else
				if (this.hasWidth || this.hasHeight)
				this.viewBox = (this.hasWidth || this.hasHeight) ? this.GetSize(this.widthAttribute, this.heightAttribute, this.bounds) : RectangleF.Empty;

			Modes scX;
			EmfToSvg scY;

			if (v)
			{
				scX = Modes.Step4;
				scY = EmfToSvg.Level4;
			}
			else
			{
				scX = Modes.Step2;
				scY = EmfToSvg.Level2;
			}

			this.transform = new ViewBoxTransform(this.viewBoxRect == null ? this.viewBox : this.viewBoxRect, this.bounds, scX, scY);
		}

		private RectangleF GetSize(String sW, String sH, RectangleF bF)
		{
			bool baW = (sW != String.Empty);
			bool baH = (sH != String.Empty);

			float nW;

			if (baW)
				nW = SvgHelper.ToPixels(new Length(sW), bF.Width, 16);
			else
				nW = bF.Width;

			float nH;

			if (baH)
				nH = SvgHelper.ToPixels(new Length(sH), bF.Height, 16);
			else
				nH = bF.Height;

			return new RectangleF(0, 0, nW, nH);
		}

		internal void Render(Graphics g, RectangleF bF, bool sF)
		{
			PixelOffsetMode pPO = g.PixelOffsetMode;
			SmoothingMode bSM = g.SmoothingMode;

			g.PixelOffsetMode = PixelOffsetMode.Half;
			g.SmoothingMode = SmoothingMode.HighQuality;

			// Elements are cloned before drawing because DrawPath transforms and flattens each
			// path in place; drawing the stored paths would compound the transforms on every
			// Render call.
			var oS = new SvgElement[this.elements.Count];
			for (int oD = 0; oD < oS.Length; oD++) oS[oD] = this.elements[oD].Clone();

			foreach (var o in oS)
			{
				if (o is SvgPath)
				{
					// The path is first drawn into its background bitmap slot, if it has one, so
					// later filters reading BackgroundImage see it, and only then onto the target
					// surface.
					this.RenderToBackground(o, bF);
					this.DrawPath((SvgPath)o, g, bF, false, out _);
					((SvgPath)o).Index.Dispose();
				}
				else if (o is SvgGroup)
				{
					if (((SvgGroup)o).Filter != null)
						this.DrawFilteredGroup((SvgGroup)o, ((SvgGroup)o).Filter, bF, g);
					else
						this.DrawGroup((SvgGroup)o, g, bF);

					foreach (SvgPath cP in ((SvgGroup)o).Paths)
						cP.Index.Dispose();
				}
			}

			g.PixelOffsetMode = pPO;
			g.SmoothingMode = bSM;
		}

		private Bitmap DrawToBackground(int iD, Bitmap s, RectangleF aA, ImageAttributes tA)
		{
			Bitmap t = null;

			if (iD != -1)
			{
				t = this.bitmaps[iD];
				if (t == null)
				{
					t = new Bitmap(s.Width, s.Height);
					this.bitmaps[iD] = t;
				}

				using (Graphics gr = Graphics.FromImage(t))
				{
					gr.DrawImage(s, Rectangle.Round(aA), aA.X, aA.Y, aA.Width, aA.Height,
						GraphicsUnit.Pixel, tA);
				}
			}

			return t;
		}

		private void RenderToBackground(SvgElement o, RectangleF bF)
		{
			if (o.Index != -1)
			{
				Bitmap iN = this.bitmaps[o.Index];
				if (iN == null)
				{
					iN = new Bitmap((int)bF.Right, (int)bF.Bottom);
					this.bitmaps[o.Index] = iN;
				}

				using (Graphics nN = Graphics.FromImage(iN))
				{
					// A second clone is drawn here because DrawPath mutates the path, and the
					// caller draws the same element again afterwards.
					SvgPath cP = o.Clone() as SvgPath;
					this.DrawPath(cP, nN, bF, false, out _);
					cP.Index.Dispose();
				}
			}
		}

		private void DrawGroup(SvgGroup g, Graphics tG, RectangleF bF)
		{
			// The group is composed into an offscreen bitmap that reaches from the origin to the
			// viewport's far corner and then drawn with an alpha-scaling color matrix, so the
			// opacity applies to the group as a whole rather than to each overlapping path.
			RectangleF aA = new RectangleF(0, 0, bF.Right, bF.Bottom);
			bool uU = false;

			if (!uU)
			{
				using (Bitmap tD = new Bitmap((int)bF.Right, (int)bF.Bottom))
				{
					float oP;
					ColorMatrix cM;
					ImageAttributes tA;

					using (Graphics gr = Graphics.FromImage(tD))
					{
						foreach (SvgPath bP in g.Paths)
						{
							this.DrawPath(bP, gr, bF, uU, out _);
						}
					}

					oP = 1;

					// Opacity text that does not parse with the invariant culture falls back to 1,
					// fully opaque; for example "0.5" gives half alpha, while a comma decimal like
					// "0,5" does not parse.
					if (!String.IsNullOrEmpty(g.Index))
					{
						if (!(float.TryParse(g.Index,
							NumberStyles.Float,
							CultureInfo.InvariantCulture,
							out oP)))
							oP = 1;
					}

					cM = new ColorMatrix(new float[][]
						{
							new float[]{1, 0, 0, 0, 0},
							new float[]{0, 1, 0, 0, 0},
							new float[]{0, 0, 1, 0, 0},
							new float[]{0, 0, 0, oP, 0},
							new float[]{0, 0, 0, 0, 1}
						});

					tA = new ImageAttributes();
					tA.SetColorMatrix(cM, ColorMatrixFlag.Default,
						ColorAdjustType.Bitmap);

					tG.DrawImage(tD, Rectangle.Round(aA), aA.X, aA.Y, aA.Width, aA.Height,
						GraphicsUnit.Pixel, tA);

					this.DrawToBackground(((SvgElement)g).Index, tD, aA, tA);
					tA.Dispose();
				}
			}
		}

		private void DrawFilteredGroup(SvgGroup g, FilterDefinition bF, RectangleF sF, Graphics tG)
		{
			Dictionary<String, Bitmap> cP = new Dictionary<String, Bitmap>();
			Bitmap sG = new Bitmap((int)sF.Right, (int)sF.Bottom);

			cP.Add("SourceGraphic", sG);

			// The accumulated extent starts at float.MaxValue with zero size so that the first
			// drawn path's bounds replace it; each later path widens it to their union.
			RectangleF iL = new RectangleF(float.MaxValue, float.MaxValue, 0, 0);
			PointF p = PointF.Empty;

			using (Graphics gr = Graphics.FromImage(sG))
			{
				foreach (SvgPath cH in g.Paths)
				{
					RectangleF dR = this.DrawPath(cH, gr, sF, true, out p);

					iL = iL.X == float.MaxValue ? dR : RectangleF.Union(iL, dR);

				}
			}

			RectangleF bT = RectangleF.Empty;

			float sW = sF.Width;
			float sH = sF.Height;

			float iW = sW / this.transform.ViewBox.Width;
			float iH = sH / this.transform.ViewBox.Height;

			// The larger of the two axis scales is passed to the blur so that its radius follows
			// the stronger stretch; with a 200x100 viewBox drawn into 400x300 this is max(2, 3) =
			// 3.
			float iX = Math.Max(iW, iH);

			// In objectBoundingBox units the filter region is measured against the drawn content,
			// so no viewBox scaling or centering offset applies.
			float a = bF.ObjectBoundingBoxUnits ? 1 : Math.Min(iW, iH);
			float b = a;

			// These offsets undo the centering of the viewBox within the bounds, in viewBox units;
			// the sum is multiplied by a below.
			float vX = bF.ObjectBoundingBoxUnits ? 1 :
				(this.transform.Bounds.X / b + this.transform.Bounds.Width / 2 / b - this.transform.ViewBox.Width / 2);
			float vY = bF.ObjectBoundingBoxUnits ? 1 :
				(this.transform.Bounds.Y / b + this.transform.Bounds.Height / 2 / b - this.transform.ViewBox.Height / 2);

			if (bF.ObjectBoundingBoxUnits)
			{
				// Only percentage x and y are relative to the content origin; absolute values are
				// used as given.
				bT.X = ((bF.RegionX.Amount.Unit == Length.LengthUnit.Percent ?
					iL.X : 0) + SvgHelper.ToPixels(bF.RegionX, iL.Width, g.FontSize));
				bT.Y = ((bF.RegionY.Amount.Unit == Length.LengthUnit.Percent ?
					iL.Y : 0) + SvgHelper.ToPixels(bF.RegionY, iL.Height, g.FontSize));
				bT.Width = SvgHelper.ToPixels(bF.RegionWidth, iL.Width, g.FontSize);
				bT.Height = SvgHelper.ToPixels(bF.RegionHeight, iL.Height, g.FontSize);
			}
			else
			{
				bT.X = ((SvgHelper.ToPixels(bF.RegionX, sW, g.FontSize) + vX) * a);
				bT.Y = ((SvgHelper.ToPixels(bF.RegionY, sH, g.FontSize) + vY) * a);
				bT.Width = SvgHelper.ToPixels(bF.RegionWidth, sW, g.FontSize) * a;
				bT.Height = SvgHelper.ToPixels(bF.RegionHeight, sH, g.FontSize) * a;
			}

			float oP = 1;

			if (!String.IsNullOrEmpty(g.Index))
			{
				if (!(float.TryParse(g.Index,
					NumberStyles.Float,
					CultureInfo.InvariantCulture,
					out oP)))
					oP = 1;
			}

			// The alpha matrix is applied only when opacity is below 1, since full opacity would
			// leave the image unchanged.
			if (oP < 1)
			{
				ColorMatrix cM = new ColorMatrix(new float[][]
					{
						new float[]{1, 0, 0, 0, 0},
						new float[]{0, 1, 0, 0, 0},
						new float[]{0, 0, 1, 0, 0},
						new float[]{0, 0, 0, oP, 0},
						new float[]{0, 0, 0, 0, 1}
					});

				ImageAttributes tA = new ImageAttributes();
				tA.SetColorMatrix(cM, ColorMatrixFlag.Default,
					ColorAdjustType.Bitmap);

				using (Bitmap sC = new Bitmap(sG))
				using (Graphics gr = Graphics.FromImage(sG))
				{
					// The source graphic is redrawn from a copy onto a cleared surface, so its alpha
					// is scaled rather than laid over itself.
					Rectangle sR = new Rectangle(0, 0, sG.Width, sG.Height);
					gr.Clear(Color.Transparent);
					gr.DrawImage(sC, sR, sR.X, sR.Y, sR.Width, sR.Height, GraphicsUnit.Pixel, tA);
				}

				tA.Dispose();
			}

			// The chain starts from a copy of the source graphic; a primitive with no resolvable
			// input uses the previous result.
			Bitmap gI = new Bitmap(sG);

			if (((SvgElement)g).Index != -1)
			{
				Bitmap bG = this.bitmaps[((SvgElement)g).Index];
				if (bG == null)
				{
					bG = new Bitmap((int)sF.Right, (int)sF.Bottom);
					this.bitmaps[((SvgElement)g).Index] = bG;
				}

				cP.Add("BackgroundImage", bG);
			}
			else
			{
				// A group with no enable-background layer reads transparent black as its background.
				cP.Add("BackgroundImage", new Bitmap((int)sF.Right, (int)sF.Bottom));
			}

			foreach (NorvoZo.FilterPrimitive fP in bF.Primitives)
			{
				Bitmap h = this.GetInput(fP.In, cP, tG),
					f = null;

				switch (fP.Name)
				{
					case "feBlend":
						{
							Bitmap i = this.GetInput(((BlendFilter)fP).SecondInput, cP, tG);
							f = ((BlendFilter)fP).Apply(h == null ? gI : h, i, bT, g.FontSize);
							break;
						}
					case "feGaussianBlur":
						{
							f = ((FeGaussianBlur)fP).Apply(h == null ? gI : h, iX, bT,
								fP.In == "SourceAlpha" || fP.In == "BackgroundAlpha");
							break;
						}
					case "feOffset":
						{
							f = ((FeOffset)fP).Apply(h == null ? gI : h);
							break;
						}
					case "feSpecularLighting":
					case "feDiffuseLighting":
						{
							f = ((FeLighting)fP).Apply(h == null ? gI : h, bT, p, g.FontSize);
							break;
						}
					case "feComposite":
						{
							Bitmap i = this.GetInput(((FeComposite)fP).In2, cP, tG);
							f = ((FeComposite)fP).Apply(h == null ? gI : h, i, bT, g.FontSize);
							break;
						}
					case "feMerge":
						{
							f = ((FeMerge)fP).Apply(cP, bT, g.FontSize);
							break;
						}
					case "feFlood":
						{
							f = ((FeFlood)fP).Apply(h == null ? gI : h, bT, g.FontSize);
							break;
						}
					case "feTurbulence":
						{
							f = ((FeTurbulence)fP).Apply(h == null ? gI : h, bT, g.FontSize);
							break;
						}
					case "feColorMatrix":
						{
							f = ((FeColorMatrix)fP).Apply(h == null ? gI : h, bT, g.FontSize);
							break;
						}
					case "feConvolveMatrix":
						{
							f = ((FeConvolveMatrix)fP).Apply(h == null ? gI : h, bT, g.FontSize);
							break;
						}
				}

				// A primitive name not handled above leaves f null, so the next primitive and the
				// final draw receive no image.
				gI = f;

				this.SetResult(fP.Result, cP, gI);
			}

			if (((SvgElement)g).Index != -1)
			{
				// A primitive may store its result under the name BackgroundImage, so the slot is
				// written back from the dictionary to keep what it now holds.
				this.bitmaps[((SvgElement)g).Index] = cP["BackgroundImage"];
			}

			tG.DrawImage(gI, Rectangle.Round(bT), bT.X, bT.Y, bT.Width, bT.Height, GraphicsUnit.Pixel);

			gI.Dispose();
			sG.Dispose();
		}

		private void SetResult(String k, Dictionary<String, Bitmap> d, Bitmap b)
		{
			if (!String.IsNullOrEmpty(k))
			{
				// A later primitive with the same result name replaces the earlier one, so
				// references resolve to the most recent result.
				if (d.ContainsKey(k))
					d[k] = b;
				else
					d.Add(k, b);
			}
		}

		private Bitmap GetInput(String k, Dictionary<String, Bitmap> d, Graphics g)
		{
			Bitmap b = null;

			if (!String.IsNullOrEmpty(k))
			{
				switch (k)
				{
					case "SourceGraphic":
						b = d["SourceGraphic"];
						break;
					case "SourceAlpha":
						{
							// The alpha images are built once per filter on first use and cached
							// under their own keys.
							if (!d.TryGetValue("SourceAlpha", out Bitmap s))
								d.Add("SourceAlpha", s = SvgHelper.ToAlphaBitmap(d["SourceGraphic"], Rank.Rank3));
							b = s;
							break;
						}
					case "BackgroundImage":
						b = d["BackgroundImage"];
						break;
					case "BackgroundAlpha":
						{
							Bitmap s = null;
							if (!d.TryGetValue("BackgroundAlpha", out s))
								d.Add("BackgroundAlpha", s = SvgHelper.ToAlphaBitmap(d["BackgroundImage"], Rank.Rank3));
							b = s;
							break;
						}
					// Fill and stroke paint inputs both resolve to the source graphic.
					case "FillPaint":
						b = d["SourceGraphic"];
						break;
					case "StrokePaint":
						b = d["SourceGraphic"];
						break;
					default:
						// An unknown name yields null, which makes the caller fall back to the
						// previous result.
						d.TryGetValue(k, out b);
						break;
				}
			}

			return b;
		}

		private RectangleF DrawPath(SvgPath g, Graphics tG, RectangleF iL, bool uU, out PointF p)
		{
			GraphicsPath vP = null;

			float sC = 1;
			if (g.Transforms != null)
			{
				// The first point is recorded before the transforms so that p can report how far
				// the transforms moved it, for use by lighting filters.
				PointF dZ = g.Index.PointCount > 0 ? g.Index.PathPoints[0] : PointF.Empty;
				foreach (ITransformAttribute iT in g.Transforms)
				{
					bool xX = false;

					if (iT is ScaleTransform || (xX = (iT is SvgScaleXY)))
					{
						sC *= (xX ? ((SvgScaleXY)iT).Scale : ((ScaleTransform)iT).ScaleX);
					}
					else if (iT is ViewBoxTransform)
					{
						// The view-box scale is taken before the transformation is applied, so it
						// reflects the path as it was before this step.
						sC *= ((ViewBoxTransform)iT).GetScale(tG, g.Index, ref vP, true);
					}

					iT.ApplyTransformation(g.Index, ref vP);
				}
				p = g.Index.PointCount > 0 ? new PointF(g.Index.PathPoints[0].X - dZ.X,
					g.Index.PathPoints[0].Y - dZ.Y) : PointF.Empty;
			}
			else
				p = PointF.Empty;

			// The document transform's scale also multiplies the pen width, so strokes scale with
			// the drawing.
			this.scale = this.transform.GetScale(tG, g.Index, ref vP, false);
			sC *= this.scale;

			this.transform.Transform(g.Index, ref vP);

			// Clipping to the transformed outline keeps the paint inside the shape.
			tG.SetClip(vP);

			if (g.Stroke != null)
			{
				g.Index.Flatten();

				// The Stroke member is painted as a fill brush and the Fill member below as a pen;
				// the casts rely on these being a FillPaint and a StrokePaint respectively.
				Brush bS = ((FillPaint)g.Stroke).CreateBrush(this, g);
				if (bS != null)
				{
					if (g.Stroke is PatternPaint)
					{
						// A pattern fills its own path clipped to the shape instead of filling the
						// shape with a brush.
						tG.SetClip(g.Index, CombineMode.Replace);
						tG.FillPath(bS, ((PatternPaint)g.Stroke).PatternPath);
						tG.ResetClip();
					}
					else
						tG.FillPath(bS, g.Index);

					bS.Dispose();
				}
			}

			Pen pN = null;

			if (g.Fill != null)
			{
				pN = ((StrokePaint)g.Fill).CreatePen(this, g, sC);

				if (pN != null)
				{
					tG.DrawPath(pN, g.Index);
				}
			}

			tG.ResetClip();

			// The pen is released once the bounds no longer need it.
			using (pN)
			{
				if (uU)
				{
					// Bounds are measured only on request; when a pen was used they include its width,
					// so the filter region covers the stroke.
					if (pN == null)
						return g.Index.GetBounds();
					else
						return g.Index.GetBounds(new Matrix(), pN);
				}
				else
					return RectangleF.Empty;
			}
		}
	}

	internal class SvgElement
	{
		protected int index = -1;

		internal int Index
		{
			get { return this.index; }
			set { this.index = value; }
		}

		internal virtual SvgElement Clone()
		{
			return null;
		}
	}

	internal class SvgPath : SvgElement
	{
		private GraphicsPath path = null;
		private IIdentifiable fill = null, stroke = null;
		private ITransformAttribute[] transforms = null;
		private SizeF size = SizeF.Empty;
		private float opacity = 0;

		internal SvgPath(GraphicsPath path, ITransformAttribute[] transforms, IIdentifiable fill, IIdentifiable stroke, SizeF size, float opacity)
		{
			this.path = path;
			this.transforms = transforms;
			this.fill = fill;
			this.stroke = stroke;
			this.size = size;
			this.opacity = opacity;
		}

		/// <summary>
		/// On a path, Index is the GraphicsPath itself, which hides the base slot number; DrawPath
		/// transforms and flattens this path in place.
		/// </summary>
		internal GraphicsPath Index
		{
			get { return this.path; }
		}

		internal ITransformAttribute[] Transforms
		{
			get { return this.transforms; }
		}

		internal IIdentifiable Fill
		{
			get { return this.fill; }
		}

		internal IIdentifiable Stroke
		{
			get { return this.stroke; }
		}

		internal SizeF Size
		{
			get { return this.size; }
		}

		internal float Opacity
		{
			get { return this.opacity; }
		}

		internal override SvgElement Clone()
		{
			// The geometry is deep-copied so that in-place transforms do not affect the stored
			// path, while transforms and paints stay shared.
			SvgElement p = new SvgPath(this.path.Clone() as GraphicsPath, this.transforms, this.fill,
				this.stroke, this.size, this.opacity);
			p.Index = base.Index;
			return p;
		}
	}

	internal class SvgGroup : SvgElement
	{
		private XmlNode node = null;
		private String opacity = null;
		private FilterDefinition filter = null;
		private List<SvgPath> paths = new List<SvgPath>();
		private float fontSize = 16;
		private List<SvgGroup> children = new List<SvgGroup>();

		internal SvgGroup()
		{

		}

		internal SvgGroup(SvgGroup g)
		{
			this.paths = new List<SvgPath>();

			if (g != null)
			{
				foreach (SvgPath p in g.Paths)
				{
					this.paths.Add(((SvgElement)p).Clone() as SvgPath);
				}

				this.opacity = g.Index;
				this.filter = g.Filter;
				this.fontSize = g.FontSize;
				// A group clone keeps its background slot, filter and opacity but starts with no
				// children.
				this.index = ((SvgElement)g).Index;
			}

			this.children = new List<SvgGroup>();
		}

		internal SvgGroup(XmlNode e, SvgGroup nD, float k, SvgDocument rD)
		{
			this.node = e;
			this.fontSize = k;

			XmlAttribute aT = this.node.Attributes["opacity"];
			if (aT != null)
				this.opacity = aT.Value;
			else
			{
				if (nD != null && !String.IsNullOrEmpty(nD.Index))
					this.opacity = nD.Index;
			}

			if (nD != null)
			{
				this.filter = nD.Filter;
				nD.children.Add(this);
				// A nested group inherits its parent's background slot, so its drawing also lands
				// in the parent's background bitmap unless its own enable-background claims a new
				// slot below.
				this.index = ((SvgElement)nD).Index;
			}

			// filter background enable
			aT = e.Attributes["enable-background"];
			if (aT != null)
			{
				String gF = aT.Value;
				if (!String.IsNullOrEmpty(gF) && gF.StartsWith("new"))
				{
					// Each group that opens a new background layer takes the next bitmap slot, so
					// its index is the count minus one; growing the count reallocates the bitmap
					// array, so slots must be claimed before any rendering fills them.
					rD.BitmapCount++;
					this.index = rD.BitmapCount - 1;
				}
			}
		}

		internal SvgGroup(FilterDefinition g, SvgGroup nD, float k)
		{
			this.filter = g;
			this.fontSize = k;

			if (nD != null)
			{
				if (!String.IsNullOrEmpty(nD.Index))
				{
					this.opacity = nD.Index;
				}

				this.index = ((SvgElement)nD).Index;
			}
		}

		/// <summary>
		/// On a group, Index holds the opacity text, while the base Index inherited from SvgElement
		/// is the background bitmap slot; the casts to SvgElement elsewhere select the slot.
		/// </summary>
		internal String Index
		{
			get { return this.opacity; }
			// The setter trims the value, so assigning null throws.
			set { this.opacity = value.Trim(); }
		}

		internal List<SvgPath> Paths
		{
			get { return this.paths; }
		}

		internal FilterDefinition Filter
		{
			get { return this.filter; }
		}

		internal float FontSize
		{
			get { return this.fontSize; }
		}

		internal override SvgElement Clone()
		{
			return new SvgGroup(this);
		}
	}
}
