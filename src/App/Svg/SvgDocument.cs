/*
 * Holds parsed SVG paths and groups and draws them onto a GDI+ Graphics. A constructor reads the
 * root's width, height and viewBox, and then fixes a viewBox and a device rectangle, either
 * through Arrange or, for the zoom constructor, directly; either way it builds a ViewBoxTransform
 * between the two. Render works on clones of the elements, because DrawPath transforms each
 * GraphicsPath in place. It draws each path directly, and draws each group either through an
 * offscreen layer carrying the group's opacity or through a chain of filter primitives. Groups
 * whose enable-background starts with "new" get a slot in the shared bitmaps array through
 * BitmapCount. Drawing into that slot builds the BackgroundImage that later filters read.
 */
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
		/// <summary>
		/// Set only by the zoom constructor and the Graphics setter; Render and DrawPath draw on
		/// the Graphics passed to them.
		/// </summary>
		private Graphics graphics;
		/// <summary>
		/// Matches a '#' followed by every character up to the next ')'.
		/// </summary>
		private static readonly Regex urlReference = new Regex(@"#[^)]+");
		private Dictionary<string, IIdentifiable> defs = new Dictionary<string, IIdentifiable>();
		/// <summary>
		/// bounds is the device rectangle the viewBox is mapped onto. Only clipRect takes the Empty
		/// initializer; bounds starts at its default value.
		/// </summary>
		private RectangleF bounds, clipRect = RectangleF.Empty;
		/// <summary>
		/// viewBoxRect keeps the parsed viewBox attribute, origin included. viewBox is a size-only
		/// rectangle at 0,0, and it stays null when Arrange finds nothing to size it from.
		/// </summary>
		private RectangleF? viewBox, viewBoxRect = null;
		/// <summary>
		/// Drawn in list order by Render, so later elements paint over earlier ones.
		/// </summary>
		private List<SvgElement> elements = new List<SvgElement>();
		private ViewBoxTransform transform;
		/// <summary>
		/// Overwritten by every DrawPath call, so Scale reports the scale of the most recently
		/// drawn path.
		/// </summary>
		private float scale = 1;
		/// <summary>
		/// Indexed by the Index of an element or group. A null slot is filled with a new bitmap on
		/// first use.
		/// </summary>
		private Bitmap[] bitmaps = new Bitmap[0];
		private ImageSetting imageSettings = null;
		private int bitmapCount = 0;
		private string widthAttribute, heightAttribute;
		private bool hasWidth, hasHeight, clipToBounds = false;

		/// <summary>
		/// Arranges with empty bounds and fitToCanvas set, so the transform is built with Step4 and
		/// Level4.
		/// </summary>
		internal SvgDocument
			(XmlElement root, ImageSetting settings)
		{
			this.ReadAttributes(root, settings);
			this.Arrange(RectangleF.Empty, true);
		}

		/// <summary>
		/// Fitting to the canvas happens only for the Step4 and Level4 pair; every other
		/// combination goes through Arrange's Step2 and Level2 branch.
		/// </summary>
		internal SvgDocument
			(XmlElement root, RectangleF bounds, Modes mode, EmfToSvg level, ImageSetting settings)
		{
			this.ReadAttributes(root, settings);
			this.Arrange(bounds, mode == Modes.Step4 && level == EmfToSvg.Level4);
		}

		/// <summary>
		/// Skips ReadAttributes, so imageSettings, viewBoxRect and the width and height fields stay
		/// unset. The bounds are worked out here instead of in Arrange.
		/// </summary>
		internal SvgDocument
			(Graphics g, XmlElement e, float zoom,
			PointF center, Modes mode, EmfToSvg level)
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
				// Only the viewBox's width and height are kept; its x and y offset is dropped.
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
				// Scaling is relative to 96 DPI. With DpiX 192, zoom 1.5 and a viewBox width of
				// 100, scaleX is 3 and width is 300, so a center.X of 400 gives a left edge of
				// 250.
				float scaleX = g.DpiX / 96f * zoom;
				float scaleY = g.DpiY / 96f * zoom;

				float width = this.viewBox.Value.Width * scaleX;
				float height = this.viewBox.Value.Height * scaleY;

				float x = center.X - width / 2f;
				float y = center.Y - height / 2f;

				this.bounds = new RectangleF(x, y, width, height);
			}

			this.transform = new ViewBoxTransform(this.viewBox, this.bounds, mode, level);
		}

		internal List<SvgElement> Elements
		{
			get { return this.elements; }
		}

		internal RectangleF Bounds
		{
			get { return this.bounds; }
		}

		/// <summary>
		/// A viewBox that was never set reads as RectangleF.Empty.
		/// </summary>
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
			// The assignment happens inside the comparison, so the old count is compared with the
			// new one. Only when they differ is bitmaps replaced by a new, empty array of the new
			// length, which drops the earlier slot contents.
			set { if (this.bitmapCount != (this.bitmapCount = value)) this.bitmaps = new Bitmap[this.bitmapCount]; }
		}

		internal bool ClipToBounds
		{
			get { return this.clipToBounds; }
			set { this.clipToBounds = value; }
		}

		/// <summary>
		/// Reads "viewBox" first and falls back to the lowercase "viewbox"; the assignment inside
		/// the condition runs only when the first lookup is empty.
		/// </summary>
		private void ReadAttributes(XmlElement root, ImageSetting settings)
		{
			this.widthAttribute = root.GetAttribute("width");
			this.heightAttribute = root.GetAttribute("height");
			this.hasWidth = (this.widthAttribute != String.Empty);
			this.hasHeight = (this.heightAttribute != String.Empty);

			String vb = root.GetAttribute("viewBox");
			if (vb != String.Empty || (vb = root.GetAttribute("viewbox")) != String.Empty)
			{
				this.viewBoxRect = SvgHelper.ParseViewBox(vb);
			}

			this.imageSettings = settings;
		}

		internal void Arrange(RectangleF bounds, bool fitToCanvas)
		{
			this.bounds = bounds;

			// When not fitting and either dimension is given, the viewBox size comes from GetSize
			// and the bounds become that size times ScaleFactor, with origin 0,0. Otherwise the
			// parsed viewBox size is used if present, or GetSize if a dimension is given. If
			// neither applies, viewBox keeps its current value.
			if (!fitToCanvas && (this.hasWidth || this.hasHeight))
			{
				this.viewBox = this.GetSize(this.widthAttribute, this.heightAttribute, this.bounds);
				// Needs non-null imageSettings. For example, with height missing, bounds height
				// 300 and ScaleFactor 2, GetSize returns height 300 and the bounds height becomes
				// 600.
				this.bounds = new RectangleF(this.viewBox.Value.X * this.imageSettings.ScaleFactor, this.viewBox.Value.Y * this.imageSettings.ScaleFactor,
					this.viewBox.Value.Width * this.imageSettings.ScaleFactor, this.viewBox.Value.Height * this.imageSettings.ScaleFactor);
			}
			else
				if (this.viewBoxRect != null)
				this.viewBox = new RectangleF(0, 0, this.viewBoxRect.Value.Width, this.viewBoxRect.Value.Height);
			else
				if (this.hasWidth || this.hasHeight)
				this.viewBox = (this.hasWidth || this.hasHeight) ? this.GetSize(this.widthAttribute, this.heightAttribute, this.bounds) : RectangleF.Empty;

			Modes mode;
			EmfToSvg level;

			if (fitToCanvas)
			{
				mode = Modes.Step4;
				level = EmfToSvg.Level4;
			}
			else
			{
				mode = Modes.Step2;
				level = EmfToSvg.Level2;
			}

			// When a parsed viewBox exists, its origin reaches the transform, so a viewBox
			// starting at 10,10 is shifted; otherwise the size-only rectangle is used.
			this.transform = new ViewBoxTransform(this.viewBoxRect == null ? this.viewBox : this.viewBoxRect, this.bounds, mode, level);
		}

		/// <summary>
		/// A missing dimension falls back to the matching bounds dimension, so with empty bounds it
		/// becomes 0. The origin of the result is always 0,0. Given values are converted by
		/// SvgHelper.ToPixels against the bounds size, with 16 as the last argument.
		/// </summary>
		private RectangleF GetSize(String width, String height, RectangleF bounds)
		{
			bool widthGiven = (width != String.Empty);
			bool heightGiven = (height != String.Empty);

			float pixelWidth;

			if (widthGiven)
				pixelWidth = SvgHelper.ToPixels(new Length(width), bounds.Width, 16);
			else
				pixelWidth = bounds.Width;

			float pixelHeight;

			if (heightGiven)
				pixelHeight = SvgHelper.ToPixels(new Length(height), bounds.Height, 16);
			else
				pixelHeight = bounds.Height;

			return new RectangleF(0, 0, pixelWidth, pixelHeight);
		}

		/// <summary>
		/// The caller's PixelOffsetMode and SmoothingMode are saved here and restored after
		/// drawing.
		/// </summary>
		internal void Render(Graphics g, RectangleF bounds, bool sF)
		{
			PixelOffsetMode pixelOffsetMode = g.PixelOffsetMode;
			SmoothingMode smoothingMode = g.SmoothingMode;

			g.PixelOffsetMode = PixelOffsetMode.Half;
			g.SmoothingMode = SmoothingMode.HighQuality;

			// Drawing works on clones because DrawPath transforms and flattens paths in place;
			// drawing the originals would leave them already transformed for the next Render call.
			var clones = new SvgElement[this.elements.Count];
			for (int i = 0; i < clones.Length; i++) clones[i] = this.elements[i].Clone();

			foreach (var o in clones)
			{
				// Elements that are neither SvgPath nor SvgGroup are skipped.
				if (o is SvgPath)
				{
					// The path is copied into its background slot first, using its own clone, so
					// the clone drawn next is still untransformed.
					this.RenderToBackground(o, bounds);
					this.DrawPath((SvgPath)o, g, bounds, false, out _);
					((SvgPath)o).Path.Dispose();
				}
				else if (o is SvgGroup)
				{
					if (((SvgGroup)o).Filter != null)
						this.DrawFilteredGroup((SvgGroup)o, ((SvgGroup)o).Filter, bounds, g);
					else
						this.DrawGroup((SvgGroup)o, g, bounds);

					// Only the cloned group's paths are disposed; the group's original paths are
					// untouched.
					foreach (SvgPath shape in ((SvgGroup)o).Paths)
						shape.Path.Dispose();
				}
			}

			g.PixelOffsetMode = pixelOffsetMode;
			g.SmoothingMode = smoothingMode;
		}

		/// <summary>
		/// A slot of -1 draws nothing and returns null. Otherwise the area of the source is copied
		/// to the same area of the slot bitmap, through the same attributes, so the group's opacity
		/// reaches the background too.
		/// </summary>
		private Bitmap DrawToBackground(int slot, Bitmap source, RectangleF area, ImageAttributes attributes)
		{
			Bitmap target = null;

			if (slot != -1)
			{
				target = this.bitmaps[slot];
				if (target == null)
				{
					target = new Bitmap(source.Width, source.Height);
					this.bitmaps[slot] = target;
				}

				using (Graphics gr = Graphics.FromImage(target))
				{
					gr.DrawImage(source, Rectangle.Round(area), area.X, area.Y, area.Width, area.Height,
						GraphicsUnit.Pixel, attributes);
				}
			}

			return target;
		}

		/// <summary>
		/// The slot bitmap is sized to bounds.Right by bounds.Bottom, so it covers the surface from
		/// the origin, not just the bounds. Callers pass only SvgPath elements, so the cast on the
		/// clone does not come back null.
		/// </summary>
		private void RenderToBackground(SvgElement element, RectangleF bounds)
		{
			if (element.Index != -1)
			{
				Bitmap background = this.bitmaps[element.Index];
				if (background == null)
				{
					background = new Bitmap((int)bounds.Right, (int)bounds.Bottom);
					this.bitmaps[element.Index] = background;
				}

				using (Graphics graphics = Graphics.FromImage(background))
				{
					SvgPath clone = element.Clone() as SvgPath;
					this.DrawPath(clone, graphics, bounds, false, out _);
					clone.Path.Dispose();
				}
			}
		}

		private void DrawGroup(SvgGroup group, Graphics target, RectangleF bounds)
		{
			// The group is composed into an offscreen bitmap that reaches from the origin to the
			// viewport's far corner and then drawn with an alpha-scaling color matrix, so the
			// opacity applies to the group as a whole rather than to each overlapping path.
			RectangleF area = new RectangleF(0, 0, bounds.Right, bounds.Bottom);
			using (Bitmap layer = new Bitmap((int)bounds.Right, (int)bounds.Bottom))
			{
				float opacity;
				ColorMatrix matrix;
				ImageAttributes attributes;

				using (Graphics gr = Graphics.FromImage(layer))
				{
					foreach (SvgPath shape in group.Paths)
					{
						this.DrawPath(shape, gr, bounds, false, out _);
					}
				}

				opacity = 1;

				// A missing or unparsable opacity leaves the layer fully opaque at 1.
				if (!String.IsNullOrEmpty(group.Opacity))
				{
					if (!(float.TryParse(group.Opacity,
						NumberStyles.Float,
						CultureInfo.InvariantCulture,
						out opacity)))
						opacity = 1;
				}

				// Only the alpha row is scaled, so an opacity of 0.5 halves each pixel's alpha and
				// leaves its color unchanged.
				matrix = new ColorMatrix(new float[][]
					{
						new float[]{1, 0, 0, 0, 0},
						new float[]{0, 1, 0, 0, 0},
						new float[]{0, 0, 1, 0, 0},
						new float[]{0, 0, 0, opacity, 0},
						new float[]{0, 0, 0, 0, 1}
					});

				attributes = new ImageAttributes();
				attributes.SetColorMatrix(matrix, ColorMatrixFlag.Default,
					ColorAdjustType.Bitmap);

				target.DrawImage(layer, Rectangle.Round(area), area.X, area.Y, area.Width, area.Height,
					GraphicsUnit.Pixel, attributes);

				// A group with Index -1 is not recorded in any background slot.
				this.DrawToBackground(group.Index, layer, area, attributes);
				attributes.Dispose();
			}
		}

		/// <summary>
		/// Draws the group's paths into a SourceGraphic bitmap and measures their extent. It then
		/// works out the filter region, applies the group opacity, and runs each primitive in order
		/// through a name-to-bitmap table. The last result is drawn at the region.
		/// </summary>
		private void DrawFilteredGroup(SvgGroup group, FilterDefinition filter, RectangleF bounds, Graphics target)
		{
			Dictionary<String, Bitmap> results = new Dictionary<String, Bitmap>();
			Bitmap sourceGraphic = new Bitmap((int)bounds.Right, (int)bounds.Bottom);

			results.Add("SourceGraphic", sourceGraphic);

			// The accumulated extent starts at float.MaxValue with zero size so that the first
			// drawn path's bounds replace it; each later path widens it to their union.
			RectangleF extent = new RectangleF(float.MaxValue, float.MaxValue, 0, 0);
			// Ends up holding the offset of the last drawn path only; the lighting primitives
			// receive it.
			PointF offset = PointF.Empty;

			using (Graphics gr = Graphics.FromImage(sourceGraphic))
			{
				foreach (SvgPath shape in group.Paths)
				{
					RectangleF drawn = this.DrawPath(shape, gr, bounds, true, out offset);

					extent = extent.X == float.MaxValue ? drawn : RectangleF.Union(extent, drawn);

				}
			}

			RectangleF region = RectangleF.Empty;

			float width = bounds.Width;
			float height = bounds.Height;

			// With bounds of 400 by 200 and a viewBox of 100 by 100, scaleX is 4 and scaleY is 2.
			// That gives blurScale 4 and, in user-space units, scale 2.
			float scaleX = width / this.transform.ViewBox.Width;
			float scaleY = height / this.transform.ViewBox.Height;

			float blurScale = Math.Max(scaleX, scaleY);

			float scale = filter.ObjectBoundingBoxUnits ? 1 : Math.Min(scaleX, scaleY);

			// These offsets undo the centering of the viewBox within the bounds, in viewBox units;
			// the sum is multiplied by scale below.
			float offsetX = filter.ObjectBoundingBoxUnits ? 1 :
				(this.transform.Bounds.X / scale + this.transform.Bounds.Width / 2 / scale - this.transform.ViewBox.Width / 2);
			// Continuing the example with transform bounds at x 0 and width 400: offsetX is 0 +
			// 100 - 50 = 50. The region's x is then (converted x + 50) * 2, so x 0 lands at 100,
			// the left edge of the centered 200-pixel viewBox.
			float offsetY = filter.ObjectBoundingBoxUnits ? 1 :
				(this.transform.Bounds.Y / scale + this.transform.Bounds.Height / 2 / scale - this.transform.ViewBox.Height / 2);

			// In bounding-box units, percentage x and y are measured from the extent's origin;
			// other units start from 0. Width and height are taken relative to the extent size,
			// and scale and the offsets play no part.
			if (filter.ObjectBoundingBoxUnits)
			{
				region.X = ((filter.RegionX.Amount.Unit == Length.LengthUnit.Percent ?
					extent.X : 0) + SvgHelper.ToPixels(filter.RegionX, extent.Width, group.FontSize));
				region.Y = ((filter.RegionY.Amount.Unit == Length.LengthUnit.Percent ?
					extent.Y : 0) + SvgHelper.ToPixels(filter.RegionY, extent.Height, group.FontSize));
				region.Width = SvgHelper.ToPixels(filter.RegionWidth, extent.Width, group.FontSize);
				region.Height = SvgHelper.ToPixels(filter.RegionHeight, extent.Height, group.FontSize);
			}
			else
			{
				region.X = ((SvgHelper.ToPixels(filter.RegionX, width, group.FontSize) + offsetX) * scale);
				region.Y = ((SvgHelper.ToPixels(filter.RegionY, height, group.FontSize) + offsetY) * scale);
				region.Width = SvgHelper.ToPixels(filter.RegionWidth, width, group.FontSize) * scale;
				region.Height = SvgHelper.ToPixels(filter.RegionHeight, height, group.FontSize) * scale;
			}

			float opacity = 1;

			if (!String.IsNullOrEmpty(group.Opacity))
			{
				if (!(float.TryParse(group.Opacity,
					NumberStyles.Float,
					CultureInfo.InvariantCulture,
					out opacity)))
					opacity = 1;
			}

			// An opacity of 1 or more leaves the source graphic as drawn.
			if (opacity < 1)
			{
				ColorMatrix matrix = new ColorMatrix(new float[][]
					{
						new float[]{1, 0, 0, 0, 0},
						new float[]{0, 1, 0, 0, 0},
						new float[]{0, 0, 1, 0, 0},
						new float[]{0, 0, 0, opacity, 0},
						new float[]{0, 0, 0, 0, 1}
					});

				ImageAttributes attributes = new ImageAttributes();
				attributes.SetColorMatrix(matrix, ColorMatrixFlag.Default,
					ColorAdjustType.Bitmap);

				using (Bitmap copy = new Bitmap(sourceGraphic))
				using (Graphics gr = Graphics.FromImage(sourceGraphic))
				{
					// The source graphic is redrawn from a copy onto a cleared surface, so its alpha
					// is scaled rather than laid over itself.
					Rectangle rect = new Rectangle(0, 0, sourceGraphic.Width, sourceGraphic.Height);
					gr.Clear(Color.Transparent);
					gr.DrawImage(copy, rect, rect.X, rect.Y, rect.Width, rect.Height, GraphicsUnit.Pixel, attributes);
				}

				attributes.Dispose();
			}

			// The copy serves as input for any primitive whose named input resolves to nothing;
			// after each primitive, it is replaced by that primitive's output.
			Bitmap result = new Bitmap(sourceGraphic);

			if (group.Index != -1)
			{
				Bitmap background = this.bitmaps[group.Index];
				if (background == null)
				{
					background = new Bitmap((int)bounds.Right, (int)bounds.Bottom);
					this.bitmaps[group.Index] = background;
				}

				// The slot bitmap itself is handed to the primitives, not a copy.
				results.Add("BackgroundImage", background);
			}
			else
			{
				// A group with no enable-background layer reads transparent black as its background.
				results.Add("BackgroundImage", new Bitmap((int)bounds.Right, (int)bounds.Bottom));
			}

			foreach (NorvoZo.FilterPrimitive primitive in filter.Primitives)
			{
				// A null input, from an empty name or a name not yet produced, falls back to the
				// previous primitive's output.
				Bitmap input = this.GetInput(primitive.In, results, target),
					output = null;

				switch (primitive.Name)
				{
					case "feBlend":
						{
							Bitmap input2 = this.GetInput(((BlendFilter)primitive).SecondInput, results, target);
							output = ((BlendFilter)primitive).Apply(input == null ? result : input, input2, region, group.FontSize);
							break;
						}
					case "feGaussianBlur":
						{
							// The last argument marks an input that is an alpha-only rendering.
							output = ((FeGaussianBlur)primitive).Apply(input == null ? result : input, blurScale, region,
								primitive.In == "SourceAlpha" || primitive.In == "BackgroundAlpha");
							break;
						}
					case "feOffset":
						{
							output = ((FeOffset)primitive).Apply(input == null ? result : input);
							break;
						}
					case "feSpecularLighting":
					case "feDiffuseLighting":
						{
							output = ((FeLighting)primitive).Apply(input == null ? result : input, region, offset, group.FontSize);
							break;
						}
					case "feComposite":
						{
							Bitmap input2 = this.GetInput(((FeComposite)primitive).In2, results, target);
							output = ((FeComposite)primitive).Apply(input == null ? result : input, input2, region, group.FontSize);
							break;
						}
					case "feMerge":
						{
							// Merge gets the whole result table and picks its own inputs from it.
							output = ((FeMerge)primitive).Apply(results, region, group.FontSize);
							break;
						}
					case "feFlood":
						{
							output = ((FeFlood)primitive).Apply(input == null ? result : input, region, group.FontSize);
							break;
						}
					case "feTurbulence":
						{
							output = ((FeTurbulence)primitive).Apply(input == null ? result : input, region, group.FontSize);
							break;
						}
					case "feColorMatrix":
						{
							output = ((FeColorMatrix)primitive).Apply(input == null ? result : input, region, group.FontSize);
							break;
						}
					case "feConvolveMatrix":
						{
							output = ((FeConvolveMatrix)primitive).Apply(input == null ? result : input, region, group.FontSize);
							break;
						}
				}

				// A primitive name not handled above leaves output null, so the next primitive and the
				// final draw receive no image.
				result = output;

				// A primitive's output is stored under its Result name, if it has one, so later
				// primitives can refer to it by that name.
				this.SetResult(primitive.Result, results, result);
			}

			// The slot takes whatever the table holds under BackgroundImage, including a primitive
			// output stored under that name.
			if (group.Index != -1)
			{
				this.bitmaps[group.Index] = results["BackgroundImage"];
			}

			// Source and destination rectangles match, so the region of the final bitmap lands at
			// the same pixel position on the target.
			target.DrawImage(result, Rectangle.Round(region), region.X, region.Y, region.Width, region.Height, GraphicsUnit.Pixel);

			result.Dispose();
			sourceGraphic.Dispose();
		}

		/// <summary>
		/// An empty name stores nothing. A repeated name overwrites, so later primitives see the
		/// latest output under it.
		/// </summary>
		private void SetResult(String name, Dictionary<String, Bitmap> results, Bitmap bitmap)
		{
			if (!String.IsNullOrEmpty(name))
			{
				if (results.ContainsKey(name))
					results[name] = bitmap;
				else
					results.Add(name, bitmap);
			}
		}

		/// <summary>
		/// SourceAlpha and BackgroundAlpha are built once per filter run from their source bitmaps
		/// and cached in the table. FillPaint and StrokePaint both resolve to the source graphic,
		/// and an unknown name yields null.
		/// </summary>
		private Bitmap GetInput(String name, Dictionary<String, Bitmap> results, Graphics g)
		{
			Bitmap bitmap = null;

			if (!String.IsNullOrEmpty(name))
			{
				switch (name)
				{
					case "SourceGraphic":
						bitmap = results["SourceGraphic"];
						break;
					case "SourceAlpha":
						{
							if (!results.TryGetValue("SourceAlpha", out Bitmap alpha))
								results.Add("SourceAlpha", alpha = SvgHelper.ToAlphaBitmap(results["SourceGraphic"], Rank.Rank3));
							bitmap = alpha;
							break;
						}
					case "BackgroundImage":
						bitmap = results["BackgroundImage"];
						break;
					case "BackgroundAlpha":
						{
							Bitmap alpha = null;
							if (!results.TryGetValue("BackgroundAlpha", out alpha))
								results.Add("BackgroundAlpha", alpha = SvgHelper.ToAlphaBitmap(results["BackgroundImage"], Rank.Rank3));
							bitmap = alpha;
							break;
						}
					case "FillPaint":
						bitmap = results["SourceGraphic"];
						break;
					case "StrokePaint":
						bitmap = results["SourceGraphic"];
						break;
					default:
						results.TryGetValue(name, out bitmap);
						break;
				}
			}

			return bitmap;
		}

		/// <summary>
		/// Applies the shape's own transforms first, then the document transform, then fills and
		/// strokes under the resulting clip. It returns the drawn bounds, widened by the pen, only
		/// when measure is set. The path itself is changed.
		/// </summary>
		private RectangleF DrawPath(SvgPath shape, Graphics target, RectangleF bounds, bool measure, out PointF offset)
		{
			GraphicsPath clip = null;

			float penScale = 1;
			if (shape.Transforms != null)
			{
				// The first point is recorded before the transforms so that offset can report how far
				// the transforms moved it, for use by lighting filters.
				PointF first = shape.Path.PointCount > 0 ? shape.Path.PathPoints[0] : PointF.Empty;
				foreach (ITransformAttribute transform in shape.Transforms)
				{
					bool uniform = false;

					// Because of short-circuiting, uniform is assigned, and so can be true, only
					// when the transform is not a ScaleTransform.
					if (transform is ScaleTransform || (uniform = (transform is SvgScaleXY)))
					{
						// Scales multiply, so a ScaleX of 2 followed by a document scale of 1.5
						// gives a pen scale of 3.
						penScale *= (uniform ? ((SvgScaleXY)transform).Scale : ((ScaleTransform)transform).ScaleX);
					}
					else if (transform is ViewBoxTransform)
					{
						penScale *= ((ViewBoxTransform)transform).GetScale(target, shape.Path, ref clip, true);
					}

					transform.ApplyTransformation(shape.Path, ref clip);
				}
				offset = shape.Path.PointCount > 0 ? new PointF(shape.Path.PathPoints[0].X - first.X,
					shape.Path.PathPoints[0].Y - first.Y) : PointF.Empty;
			}
			else
				offset = PointF.Empty;

			this.scale = this.transform.GetScale(target, shape.Path, ref clip, false);
			penScale *= this.scale;

			this.transform.Transform(shape.Path, ref clip);

			target.SetClip(clip);

			if (shape.Fill != null)
			{
				// Flattening turns the path's curves into line segments before filling; the stroke
				// below is drawn on the same flattened path.
				shape.Path.Flatten();

				// The casts rely on Fill being a FillPaint and Stroke a StrokePaint.
				Brush brush = ((FillPaint)shape.Fill).CreateBrush(this, shape);
				if (brush != null)
				{
					// A pattern fill paints the pattern's own path, clipped to the shape, instead
					// of filling the shape's outline.
					if (shape.Fill is PatternPaint)
					{
						target.SetClip(shape.Path, CombineMode.Replace);
						target.FillPath(brush, ((PatternPaint)shape.Fill).PatternPath);
						target.ResetClip();
					}
					else
						target.FillPath(brush, shape.Path);

					brush.Dispose();
				}
			}

			Pen pen = null;

			if (shape.Stroke != null)
			{
				pen = ((StrokePaint)shape.Stroke).CreatePen(this, shape, penScale);

				if (pen != null)
				{
					target.DrawPath(pen, shape.Path);
				}
			}

			// Clearing the clip here means the next path starts unclipped, whatever clip the
			// transforms produced.
			target.ResetClip();

			// The pen is released once the bounds no longer need it.
			using (pen)
			{
				if (measure)
				{
					if (pen == null)
						return shape.Path.GetBounds();
					else
						return shape.Path.GetBounds(new Matrix(), pen);
				}
				else
					return RectangleF.Empty;
			}
		}
	}

	/// <summary>
	/// Index -1 means no background slot. The base Clone returns null; SvgPath and SvgGroup
	/// override it.
	/// </summary>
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

		internal SvgPath(GraphicsPath path, ITransformAttribute[] transforms, IIdentifiable stroke, IIdentifiable fill, SizeF size, float opacity)
		{
			this.path = path;
			this.transforms = transforms;
			this.fill = fill;
			this.stroke = stroke;
			this.size = size;
			this.opacity = opacity;
		}

		/// <summary>
		/// The shape's GraphicsPath; DrawPath transforms and flattens it in place.
		/// </summary>
		internal GraphicsPath Path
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

		/// <summary>
		/// The GraphicsPath is cloned, so its points can be transformed independently. Transforms,
		/// paints, size, opacity and Index are shared or copied as they are.
		/// </summary>
		internal override SvgElement Clone()
		{
			SvgElement p = new SvgPath(this.path.Clone() as GraphicsPath, this.transforms, this.stroke,
				this.fill, this.size, this.opacity);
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
		/// <summary>
		/// Also the value passed to ToPixels by the document's size calculations.
		/// </summary>
		private float fontSize = 16;
		private List<SvgGroup> children = new List<SvgGroup>();

		internal SvgGroup()
		{

		}

		/// <summary>
		/// Copies each path through its Clone along with opacity, filter, font size and slot index.
		/// The XML node and child groups are not carried over.
		/// </summary>
		internal SvgGroup(SvgGroup group)
		{
			this.paths = new List<SvgPath>();

			if (group != null)
			{
				foreach (SvgPath p in group.Paths)
				{
					this.paths.Add(p.Clone() as SvgPath);
				}

				this.opacity = group.Opacity;
				this.filter = group.Filter;
				this.fontSize = group.FontSize;
				this.index = group.Index;
			}

			this.children = new List<SvgGroup>();
		}

		/// <summary>
		/// Without its own opacity attribute, the group takes its parent's. It inherits the
		/// parent's filter and slot, and registers itself as the parent's child.
		/// </summary>
		internal SvgGroup(XmlNode node, SvgGroup parent, float fontSize, SvgDocument document)
		{
			this.node = node;
			this.fontSize = fontSize;

			XmlAttribute attribute = this.node.Attributes["opacity"];
			if (attribute != null)
				this.opacity = attribute.Value;
			else
			{
				if (parent != null && !String.IsNullOrEmpty(parent.Opacity))
					this.opacity = parent.Opacity;
			}

			if (parent != null)
			{
				this.filter = parent.Filter;
				parent.children.Add(this);
				this.index = parent.Index;
			}

			// filter background enable
			attribute = node.Attributes["enable-background"];
			if (attribute != null)
			{
				String value = attribute.Value;
				if (!String.IsNullOrEmpty(value) && value.StartsWith("new"))
				{
					// Each such group opens a new slot: the first raises the count to 1 and takes
					// index 0, the second takes index 1. Each change replaces the document's
					// bitmaps array.
					document.BitmapCount++;
					this.index = document.BitmapCount - 1;
				}
			}
		}

		/// <summary>
		/// Inherits a non-empty parent opacity and the parent's slot, but does not register as the
		/// parent's child.
		/// </summary>
		internal SvgGroup(FilterDefinition filter, SvgGroup parent, float fontSize)
		{
			this.filter = filter;
			this.fontSize = fontSize;

			if (parent != null)
			{
				if (!String.IsNullOrEmpty(parent.Opacity))
				{
					this.opacity = parent.Opacity;
				}

				this.index = parent.Index;
			}
		}

		/// <summary>
		/// The opacity text of the group; Index is its background bitmap slot.
		/// </summary>
		internal String Opacity
		{
			get { return this.opacity; }
			// Only values assigned through this setter are trimmed; the constructors write the
			// field directly.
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

		/// <summary>
		/// Returns a copy made by the copying constructor, with every path cloned.
		/// </summary>
		internal override SvgElement Clone()
		{
			return new SvgGroup(this);
		}
	}
}
