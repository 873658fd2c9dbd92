namespace App.Svg
{
	using System;
	using System.Collections.Generic;
	using System.Drawing;
	using System.Drawing.Drawing2D;
	using System.Globalization;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.Xml;
	using NorvoZo;

	/// <summary>
	/// The reader half of the SVG helper: turns the content of the root <i>svg</i> element into the
	/// document's drawable elements and its definitions.
	/// </summary>
	internal static partial class SvgHelper
	{
		#region Fields

		/// <summary>
		/// One entry of a <i>transform</i> list: its name and the text of its arguments.
		/// </summary>
		private static readonly Regex transformEntry = new Regex(@"(\w+)\s*\(([^)]*)\)");

		/// <summary>
		/// A <i>url(#id)</i> reference; the group captures the id.
		/// </summary>
		private static readonly Regex urlReference = new Regex(@"url\(\s*['""]?#([^'"")\s]+)");

		/// <summary>
		/// A run of white space in the characters of a <i>text</i> element.
		/// </summary>
		private static readonly Regex whiteSpace = new Regex(@"\s+");
		#endregion

		#region ReadDefinitions

		/// <summary>
		/// Reads the content of the root element into <see cref="SvgDocument.Elements" /> (in document
		/// order) and <see cref="SvgDocument.Defs" /> (by id).
		/// </summary>
		/// <param name="document">The document to fill.</param>
		/// <param name="svg">The root <i>svg</i> element.</param>
		internal static void ReadDefinitions(SvgDocument document, XmlElement svg)
		{
			SizeF viewport = document.ViewBoxRect != null ? document.ViewBoxRect.Value.Size : document.ViewBox.Size;

			// Definitions are read first, wherever they stand, so that references may point forward.
			foreach (XmlNode node in svg.GetElementsByTagName("*"))
			{
				XmlElement element = (XmlElement)node;
				string id = element.GetAttribute("id");

				if (id.Length == 0 || document.Defs.ContainsKey(id))
					continue;

				if (element.LocalName == "filter")
					document.Defs.Add(id, new FilterDefinition(element));
				else if (element.LocalName == "pattern")
					document.Defs.Add(id, ReadPattern(element, viewport));
			}

			SvgGroup segment = null;
			ReadChildren(document, svg, null, ref segment, new ITransformAttribute[0], viewport);
		}

		/// <summary>
		/// Reads the children of a container element.
		/// </summary>
		/// <param name="document">The document to fill.</param>
		/// <param name="parent">The container element.</param>
		/// <param name="group">The group that takes the shapes, or null for the document itself.</param>
		/// <param name="segment">The part of <paramref name="group" /> that takes the next shape; null
		/// once a nested group has been added after it, so that later shapes are drawn above that group.</param>
		/// <param name="transforms">The transforms of the ancestors, innermost first.</param>
		/// <param name="viewport">The size of the current viewport, for percentages.</param>
		private static void ReadChildren(SvgDocument document, XmlElement parent, SvgGroup group, ref SvgGroup segment,
			ITransformAttribute[] transforms, SizeF viewport)
		{
			foreach (XmlNode node in parent.ChildNodes)
			{
				XmlElement element = node as XmlElement;

				if (element == null)
					continue;

				if (element.LocalName == "g")
				{
					float fontSize = StyleSet.Compute(element).Font.FontSize;
					FilterDefinition filter = Reference(document, OwnValue(element, "filter")) as FilterDefinition;
					SvgGroup child;

					if (filter != null)
					{
						child = new SvgGroup(filter, group, fontSize);
						if (element.HasAttribute("opacity"))
							child.Opacity = element.GetAttribute("opacity");
					}
					else
						child = new SvgGroup(element, group, fontSize, document);

					document.Elements.Add(child);

					SvgGroup inner = child;
					ReadChildren(document, element, child, ref inner, Combine(element, transforms), viewport);
					segment = null;
				}
				else if (element.LocalName == "svg")
					ReadViewport(document, element, group, ref segment, transforms, viewport);
				else
				{
					StyleSet style = StyleSet.Compute(element);
					GraphicsPath shape = ReadShape(element, style, viewport);

					if (shape == null)
						continue;

					StrokePaint stroke = StyleParser.ParseColor(style.Stroke.Color) != null ?
						new StrokePaint(style.Stroke, style.Font.FontSize) : null;
					SvgPath path = new SvgPath(shape, Combine(element, transforms), stroke,
						ReadFillPaint(document, style.Fill), viewport, style.Opacity);

					if (group == null)
						document.Elements.Add(path);
					else
					{
						if (segment == null)
						{
							segment = new SvgGroup(group);
							segment.Paths.Clear();
							document.Elements.Add(segment);
						}

						segment.Paths.Add(path);
					}
				}
			}
		}

		/// <summary>
		/// Reads a nested <i>svg</i> element: its content is mapped from its viewBox into its viewport
		/// and clipped to it.
		/// </summary>
		private static void ReadViewport(SvgDocument document, XmlElement element, SvgGroup group, ref SvgGroup segment,
			ITransformAttribute[] transforms, SizeF viewport)
		{
			float fontSize = StyleSet.Compute(element).Font.FontSize;
			float width = element.HasAttribute("width") ? Px(element, "width", viewport.Width, fontSize) : viewport.Width;
			float height = element.HasAttribute("height") ? Px(element, "height", viewport.Height, fontSize) : viewport.Height;

			if (width <= 0 || height <= 0)
				return;

			RectangleF bounds = new RectangleF(Px(element, "x", viewport.Width, fontSize),
				Px(element, "y", viewport.Height, fontSize), width, height);
			string viewBoxText = element.GetAttribute("viewBox").Trim();
			RectangleF? viewBox = viewBoxText.Length > 0 ? ParseViewBox(viewBoxText) : (RectangleF?)null;

			List<ITransformAttribute> inner = new List<ITransformAttribute>();
			inner.Add(new ViewBoxTransform(viewBox, bounds, Modes.Step2, EmfToSvg.Level2));
			inner.AddRange(transforms);

			SizeF size = viewBox != null && viewBox.Value.Width > 0 && viewBox.Value.Height > 0 ?
				viewBox.Value.Size : bounds.Size;
			ReadChildren(document, element, group, ref segment, inner.ToArray(), size);
		}

		/// <summary>
		/// Reads a <i>pattern</i> element: its tile and the shapes it holds.
		/// </summary>
		private static PatternPaint ReadPattern(XmlElement pattern, SizeF viewport)
		{
			bool userSpaceOnUse = pattern.GetAttribute("patternUnits") == "userSpaceOnUse";
			float fontSize = StyleSet.Compute(pattern).Font.FontSize;
			RectangleF tile = userSpaceOnUse ?
				new RectangleF(Px(pattern, "x", viewport.Width, fontSize), Px(pattern, "y", viewport.Height, fontSize),
					Px(pattern, "width", viewport.Width, fontSize), Px(pattern, "height", viewport.Height, fontSize)) :
				new RectangleF(Fraction(pattern, "x"), Fraction(pattern, "y"), Fraction(pattern, "width"), Fraction(pattern, "height"));

			GraphicsPath content = new GraphicsPath(FillMode.Winding);
			FillPaint tileFill = null;

			foreach (XmlNode node in pattern.ChildNodes)
			{
				XmlElement element = node as XmlElement;
				StyleSet style;
				GraphicsPath shape;

				if (element == null || (shape = ReadShape(element, style = StyleSet.Compute(element), viewport)) == null)
					continue;

				GraphicsPath clip = null;
				foreach (ITransformAttribute transform in Combine(element, new ITransformAttribute[0]))
					transform.ApplyTransformation(shape, ref clip);

				content.AddPath(shape, false);

				// The tile is painted with one brush: the fill of its first shape.
				if (tileFill == null)
					tileFill = style.Fill.CreateBrush();
			}

			return new PatternPaint(pattern.GetAttribute("id"), userSpaceOnUse, tile, content, tileFill);
		}
		#endregion

		#region Shapes

		/// <summary>
		/// Builds the outline of a shape or a <i>text</i> element in its own user space.
		/// </summary>
		/// <returns>The outline, or null when the element is no shape or draws nothing.</returns>
		private static GraphicsPath ReadShape(XmlElement element, StyleSet style, SizeF viewport)
		{
			if (element.LocalName == "text")
				return ReadText(element, style, viewport);

			float fontSize = style.Font.FontSize;
			float w = viewport.Width, h = viewport.Height;
			GraphicsPath path = new GraphicsPath(style.Fill.FillRule == "evenodd" ? FillMode.Alternate : FillMode.Winding);

			switch (element.LocalName)
			{
				case "path":
					ReadPathData(path, element.GetAttribute("d"));
					break;
				case "rect":
					{
						float x = Px(element, "x", w, fontSize), y = Px(element, "y", h, fontSize);
						float width = Px(element, "width", w, fontSize), height = Px(element, "height", h, fontSize);

						if (width <= 0 || height <= 0)
							return null;

						// A missing radius takes the other one.
						float rx = Math.Abs(Px(element, element.HasAttribute("rx") ? "rx" : "ry", w, fontSize));
						float ry = Math.Abs(Px(element, element.HasAttribute("ry") ? "ry" : "rx", h, fontSize));
						rx = Math.Min(rx, width / 2);
						ry = Math.Min(ry, height / 2);

						if (rx > 0 && ry > 0)
						{
							path.AddArc(x, y, 2 * rx, 2 * ry, 180, 90);
							path.AddArc(x + width - 2 * rx, y, 2 * rx, 2 * ry, 270, 90);
							path.AddArc(x + width - 2 * rx, y + height - 2 * ry, 2 * rx, 2 * ry, 0, 90);
							path.AddArc(x, y + height - 2 * ry, 2 * rx, 2 * ry, 90, 90);
							// The closing edge is added as a line, since libgdiplus drops the close
							// flag of a figure with curves when it flattens the path.
							path.AddLine(x, y + height - ry, x, y + ry);
							path.CloseFigure();
						}
						else
							path.AddRectangle(new RectangleF(x, y, width, height));
						break;
					}
				case "circle":
				case "ellipse":
					{
						bool circle = element.LocalName == "circle";
						float diagonal = (float)Math.Sqrt((w * w + h * h) / 2);
						float rx = circle ? Px(element, "r", diagonal, fontSize) : Px(element, "rx", w, fontSize);
						float ry = circle ? rx : Px(element, "ry", h, fontSize);

						if (rx <= 0 || ry <= 0)
							return null;

						path.AddEllipse(Px(element, "cx", w, fontSize) - rx, Px(element, "cy", h, fontSize) - ry, 2 * rx, 2 * ry);
						break;
					}
				case "line":
					path.AddLine(Px(element, "x1", w, fontSize), Px(element, "y1", h, fontSize),
						Px(element, "x2", w, fontSize), Px(element, "y2", h, fontSize));
					break;
				case "polyline":
				case "polygon":
					{
						float[] numbers = ReadNumbers(element.GetAttribute("points"));
						PointF[] points = new PointF[numbers.Length / 2];

						if (points.Length < 2)
							return null;

						for (int i = 0; i < points.Length; i++)
							points[i] = new PointF(numbers[2 * i], numbers[2 * i + 1]);

						if (element.LocalName == "polygon")
							path.AddPolygon(points);
						else
							path.AddLines(points);
						break;
					}
				default:
					return null;
			}

			return path.PointCount > 0 ? path : null;
		}

		/// <summary>
		/// Builds the glyph outlines of a <i>text</i> element; y is the baseline.
		/// </summary>
		private static GraphicsPath ReadText(XmlElement element, StyleSet style, SizeF viewport)
		{
			StringBuilder characters = new StringBuilder();
			foreach (XmlNode node in element.ChildNodes)
			{
				if (node is XmlCharacterData && !(node is XmlComment))
					characters.Append(node.Value);
			}

			string text = whiteSpace.Replace(characters.ToString(), " ").Trim();
			float size = style.Font.FontSize;

			if (text.Length == 0 || size <= 0)
				return null;

			// x and y may be lists; the first value places the whole string.
			float x = Px(FirstValue(element.GetAttribute("x")), viewport.Width, size);
			float y = Px(FirstValue(element.GetAttribute("y")), viewport.Height, size);
			GraphicsPath path = new GraphicsPath(FillMode.Winding);

			using (Font font = style.Font.CreateFont())
			{
				FontFamily family = font.FontFamily;
				float ascent = family.GetCellAscent(font.Style) * size / family.GetEmHeight(font.Style);

				path.AddString(text, family, (int)font.Style, size, new PointF(x, y - ascent), StringFormat.GenericTypographic);
			}

			if (path.PointCount == 0)
				return null;

			// Right to left, the string starts at its right end.
			string anchor = style.Layout.Anchor;
			if (style.Layout.Direction == "rtl")
				anchor = anchor == "start" ? "end" : anchor == "end" ? "start" : anchor;

			if (anchor == "middle" || anchor == "end")
			{
				float advance = path.GetBounds().Right - x;

				using (Matrix shift = new Matrix())
				{
					shift.Translate(anchor == "middle" ? -advance / 2 : -advance, 0);
					path.Transform(shift);
				}
			}

			return path;
		}

		/// <summary>
		/// Adds the outline of path data (<i>d</i>) to a path. Reading stops at the first error, keeping
		/// what came before it.
		/// </summary>
		private static void ReadPathData(GraphicsPath path, string data)
		{
			NumberScanner scanner = new NumberScanner(data);
			PointF current = PointF.Empty, start = PointF.Empty, control = PointF.Empty;
			char command = ' ', previous = ' ';

			try
			{
				while (!scanner.AtEnd)
				{
					// Repeated arguments repeat the command; those after a moveto are linetos.
					if (!scanner.AtNumber)
						command = scanner.ReadCommand();
					else if (command == 'M' || command == 'm')
						command = command == 'M' ? 'L' : 'l';
					else if (command == ' ' || command == 'Z' || command == 'z')
						break;

					bool relative = char.IsLower(command);
					PointF origin = relative ? current : PointF.Empty;
					char name = char.ToUpperInvariant(command);
					PointF end;

					switch (name)
					{
						case 'M':
							current = start = ReadPoint(scanner, origin);
							path.StartFigure();
							break;
						case 'Z':
							if (current != start)
								path.AddLine(current, start);
							path.CloseFigure();
							current = start;
							break;
						case 'L':
						case 'H':
						case 'V':
							end = name == 'L' ? ReadPoint(scanner, origin) :
								name == 'H' ? new PointF(scanner.ReadNumber() + origin.X, current.Y) :
								new PointF(current.X, scanner.ReadNumber() + origin.Y);
							path.AddLine(current, end);
							current = end;
							break;
						case 'C':
						case 'S':
							{
								PointF first = name == 'C' ? ReadPoint(scanner, origin) :
									previous == 'C' || previous == 'S' ? Reflect(control, current) : current;
								control = ReadPoint(scanner, origin);
								end = ReadPoint(scanner, origin);
								path.AddBezier(current, first, control, end);
								current = end;
								break;
							}
						case 'Q':
						case 'T':
							control = name == 'Q' ? ReadPoint(scanner, origin) :
								previous == 'Q' || previous == 'T' ? Reflect(control, current) : current;
							end = ReadPoint(scanner, origin);
							path.AddBezier(current, Lerp(current, control, 2f / 3), Lerp(end, control, 2f / 3), end);
							current = end;
							break;
						case 'A':
							{
								float rx = scanner.ReadNumber(), ry = scanner.ReadNumber(), angle = scanner.ReadNumber();
								bool largeArc = scanner.ReadFlag(), sweep = scanner.ReadFlag();
								end = ReadPoint(scanner, origin);
								AddArc(path, current, rx, ry, angle, largeArc, sweep, end);
								current = end;
								break;
							}
						default:
							return;
					}

					previous = name;
				}
			}
			catch (FormatException)
			{
			}
		}

		/// <summary>
		/// Adds an elliptical arc, given by its end points as in path data, as cubic Bézier curves.
		/// </summary>
		/// <seealso href="https://www.w3.org/TR/SVG11/implnote.html#ArcImplementationNotes">SVG 1.1 Elliptical arc implementation notes</seealso>
		private static void AddArc(GraphicsPath path, PointF from, float rx, float ry, float angle, bool largeArc, bool sweep, PointF to)
		{
			if (from == to)
				return;

			if (rx == 0 || ry == 0)
			{
				path.AddLine(from, to);
				return;
			}

			double a = Math.Abs(rx), b = Math.Abs(ry);
			double phi = angle * Math.PI / 180, cos = Math.Cos(phi), sin = Math.Sin(phi);
			double dx = (from.X - to.X) / 2.0, dy = (from.Y - to.Y) / 2.0;
			double x1 = cos * dx + sin * dy, y1 = -sin * dx + cos * dy;

			// Radii too small to reach the end point are scaled up.
			double lambda = x1 * x1 / (a * a) + y1 * y1 / (b * b);
			if (lambda > 1)
			{
				a *= Math.Sqrt(lambda);
				b *= Math.Sqrt(lambda);
			}

			double numerator = a * a * b * b - a * a * y1 * y1 - b * b * x1 * x1;
			double coefficient = Math.Sqrt(Math.Max(0, numerator / (a * a * y1 * y1 + b * b * x1 * x1)));
			if (largeArc == sweep)
				coefficient = -coefficient;

			double cx1 = coefficient * a * y1 / b, cy1 = -coefficient * b * x1 / a;
			double cx = cos * cx1 - sin * cy1 + (from.X + to.X) / 2.0;
			double cy = sin * cx1 + cos * cy1 + (from.Y + to.Y) / 2.0;

			double ux = (x1 - cx1) / a, uy = (y1 - cy1) / b, vx = (-x1 - cx1) / a, vy = (-y1 - cy1) / b;
			double theta = Math.Atan2(uy, ux);
			double delta = Math.Atan2(ux * vy - uy * vx, ux * vx + uy * vy);

			if (!sweep && delta > 0)
				delta -= 2 * Math.PI;
			else if (sweep && delta < 0)
				delta += 2 * Math.PI;

			// At most a quarter turn per curve.
			int count = (int)Math.Ceiling(Math.Abs(delta) / (Math.PI / 2) - 1e-9);
			double step = delta / count, t = 4.0 / 3 * Math.Tan(step / 4);
			Func<double, double, PointF> map = (ex, ey) => new PointF(
				(float)(cx + a * ex * cos - b * ey * sin), (float)(cy + a * ex * sin + b * ey * cos));
			PointF start = from;

			for (int i = 0; i < count; i++)
			{
				double t1 = theta + i * step, t2 = t1 + step;
				PointF end = i == count - 1 ? to : map(Math.Cos(t2), Math.Sin(t2));

				path.AddBezier(start,
					map(Math.Cos(t1) - t * Math.Sin(t1), Math.Sin(t1) + t * Math.Cos(t1)),
					map(Math.Cos(t2) + t * Math.Sin(t2), Math.Sin(t2) - t * Math.Cos(t2)),
					end);
				start = end;
			}
		}

		private static PointF ReadPoint(NumberScanner scanner, PointF origin)
		{
			float x = scanner.ReadNumber();
			return new PointF(origin.X + x, origin.Y + scanner.ReadNumber());
		}

		private static PointF Reflect(PointF control, PointF current)
		{
			return new PointF(2 * current.X - control.X, 2 * current.Y - control.Y);
		}

		private static PointF Lerp(PointF from, PointF to, float amount)
		{
			return new PointF(from.X + (to.X - from.X) * amount, from.Y + (to.Y - from.Y) * amount);
		}
		#endregion

		#region Values

		/// <summary>
		/// Parses a <i>transform</i> list into the array DrawPath applies in order: the element's own
		/// entries right to left, then those of its ancestors.
		/// </summary>
		private static ITransformAttribute[] Combine(XmlElement element, ITransformAttribute[] outer)
		{
			List<ITransformAttribute> list = new List<ITransformAttribute>();

			foreach (Match entry in transformEntry.Matches(element.GetAttribute("transform")))
			{
				float[] a = ReadNumbers(entry.Groups[2].Value);

				switch (entry.Groups[1].Value)
				{
					case "translate":
						if (a.Length > 0)
							list.Add(new MatrixTransform(new float[] { 1, 0, 0, 1, a[0], a.Length > 1 ? a[1] : 0 }));
						break;
					case "scale":
						if (a.Length == 1)
							list.Add(new SvgScaleXY(a[0]));
						else if (a.Length > 1)
							list.Add(new ScaleTransform(a[0], a[1]));
						break;
					case "rotate":
						if (a.Length == 1 || a.Length == 3)
							list.Add(new RotateTransform(a));
						break;
					case "skewX":
					case "skewY":
						if (a.Length > 0)
							list.Add(new SkewTransform(a, entry.Groups[1].Value == "skewX"));
						break;
					case "matrix":
						if (a.Length == 6)
							list.Add(new MatrixTransform(a));
						break;
				}
			}

			list.Reverse();
			list.AddRange(outer);
			return list.ToArray();
		}

		/// <summary>
		/// Resolves the fill: a colour, the pattern a <i>url(#id)</i> names, or null for none.
		/// </summary>
		private static FillPaint ReadFillPaint(SvgDocument document, FillStyle fill)
		{
			if (urlReference.IsMatch(fill.Color))
				return Reference(document, fill.Color) as PatternPaint;

			return fill.CreateBrush();
		}

		/// <summary>
		/// The definition a <i>url(#id)</i> value names, or null.
		/// </summary>
		private static IIdentifiable Reference(SvgDocument document, string value)
		{
			Match match = urlReference.Match(value ?? "");
			IIdentifiable definition;

			return match.Success && document.Defs.TryGetValue(match.Groups[1].Value, out definition) ? definition : null;
		}

		/// <summary>
		/// The element's own value of a property: its <i>style</i> declaration, else its attribute.
		/// </summary>
		private static string OwnValue(XmlElement element, string name)
		{
			string value = element.GetAttribute(name);

			foreach (string declaration in element.GetAttribute("style").Split(';'))
			{
				int colon = declaration.IndexOf(':');
				if (colon > 0 && declaration.Substring(0, colon).Trim() == name)
					value = declaration.Substring(colon + 1);
			}

			return value.Trim();
		}

		/// <summary>
		/// A length attribute in pixels; 0 when it is missing or unreadable.
		/// </summary>
		private static float Px(XmlElement element, string name, float reference, float fontSize)
		{
			return Px(element.GetAttribute(name), reference, fontSize);
		}

		private static float Px(string value, float reference, float fontSize)
		{
			value = value.Trim();

			if (value.Length == 0)
				return 0;

			try
			{
				return ToPixels(new Length(value), reference, fontSize);
			}
			catch (NotSupportedException)
			{
				return 0;
			}
		}

		/// <summary>
		/// A pattern attribute in objectBoundingBox units: a number, or a percentage of 1.
		/// </summary>
		private static float Fraction(XmlElement element, string name)
		{
			string value = element.GetAttribute(name).Trim();

			if (value.EndsWith("%"))
				return Px(value, 1, 0);

			float fraction;
			return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out fraction) ? fraction : 0;
		}

		private static string FirstValue(string list)
		{
			string[] values = list.Split(new char[] { ' ', ',', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
			return values.Length > 0 ? values[0] : "";
		}

		/// <summary>
		/// The numbers of a list separated by white space and/or commas, up to the first unreadable one.
		/// </summary>
		private static float[] ReadNumbers(string text)
		{
			NumberScanner scanner = new NumberScanner(text);
			List<float> numbers = new List<float>();

			try
			{
				while (scanner.AtNumber)
					numbers.Add(scanner.ReadNumber());
			}
			catch (FormatException)
			{
			}

			return numbers.ToArray();
		}
		#endregion

		#region Nested Types

		/// <summary>
		/// Reads numbers, flags and command letters from path data and number lists.
		/// </summary>
		private sealed class NumberScanner
		{
			private readonly string text;
			private int position;

			internal NumberScanner(string text)
			{
				this.text = text ?? "";
			}

			internal bool AtEnd
			{
				get
				{
					this.Skip();
					return this.position >= this.text.Length;
				}
			}

			internal bool AtNumber
			{
				get
				{
					this.Skip();
					return this.position < this.text.Length && "0123456789.+-".IndexOf(this.text[this.position]) >= 0;
				}
			}

			internal char ReadCommand()
			{
				this.Skip();
				return this.text[this.position++];
			}

			/// <summary>
			/// Reads a number; "1.5.5" holds two and "1-2" two.
			/// </summary>
			internal float ReadNumber()
			{
				this.Skip();
				int start = this.position;

				if (this.Is("+-"))
					this.position++;

				bool dot = false;
				while (this.Is("0123456789") || (!dot && this.Is(".")))
				{
					dot |= this.text[this.position] == '.';
					this.position++;
				}

				if (this.Is("eE"))
				{
					int mark = this.position++;

					if (this.Is("+-"))
						this.position++;

					if (!this.Is("0123456789"))
						this.position = mark;

					while (this.Is("0123456789"))
						this.position++;
				}

				float value;
				if (!float.TryParse(this.text.Substring(start, this.position - start), NumberStyles.Float,
					CultureInfo.InvariantCulture, out value))
					throw new FormatException("A number is expected at " + start + ".");

				return value;
			}

			/// <summary>
			/// Reads an arc flag, which needs no separator after it ("a10 10 0 0110 10").
			/// </summary>
			internal bool ReadFlag()
			{
				this.Skip();

				if (!this.Is("01"))
					throw new FormatException("A flag is expected at " + this.position + ".");

				return this.text[this.position++] == '1';
			}

			private bool Is(string characters)
			{
				return this.position < this.text.Length && characters.IndexOf(this.text[this.position]) >= 0;
			}

			private void Skip()
			{
				while (this.position < this.text.Length &&
					(char.IsWhiteSpace(this.text[this.position]) || this.text[this.position] == ','))
					this.position++;
			}
		}

		/// <summary>
		/// The style of an element: what it inherits from its ancestors, then its own presentation
		/// attributes, then its own <i>style</i> declarations.
		/// </summary>
		private sealed class StyleSet
		{
			internal FillStyle Fill = new FillStyle("black");
			internal StrokeStyle Stroke = new StrokeStyle("none");
			internal FontDescriptor Font = new FontDescriptor(FontFamily.GenericSansSerif.Name);
			internal TextLayoutStyle Layout = new TextLayoutStyle("start");

			/// <summary>
			/// The element's own <i>opacity</i>; groups apply theirs to their content as a whole.
			/// </summary>
			internal float Opacity = 1;

			/// <summary>
			/// The font size of the parent, for <i>em</i> and percentages of <i>font-size</i>.
			/// </summary>
			private float parentFontSize;

			internal static StyleSet Compute(XmlElement element)
			{
				StyleSet style = new StyleSet();
				Stack<XmlElement> ancestors = new Stack<XmlElement>();

				for (XmlElement ancestor = element.ParentNode as XmlElement; ancestor != null; ancestor = ancestor.ParentNode as XmlElement)
					ancestors.Push(ancestor);

				while (ancestors.Count > 0)
					style.Read(ancestors.Pop(), false);

				style.Read(element, true);
				return style;
			}

			private void Read(XmlElement element, bool own)
			{
				this.parentFontSize = this.Font.FontSize;

				foreach (XmlAttribute attribute in element.Attributes)
					this.Set(attribute.LocalName, attribute.Value, own ? StyleParser.Precedence.Attribute : StyleParser.Precedence.Inherited, own);

				foreach (string declaration in element.GetAttribute("style").Split(';'))
				{
					int colon = declaration.IndexOf(':');
					if (colon > 0)
						this.Set(declaration.Substring(0, colon).Trim().ToLowerInvariant(), declaration.Substring(colon + 1),
							own ? StyleParser.Precedence.Style : StyleParser.Precedence.Inherited, own);
				}
			}

			private void Set(string name, string value, StyleParser.Precedence precedence, bool own)
			{
				value = value.Trim();

				if (value.Length == 0 || value == "inherit")
					return;

				switch (name)
				{
					case "fill":
						this.Fill.SetColor(value, precedence);
						break;
					case "fill-rule":
						this.Fill.SetFillRule(value, precedence);
						break;
					case "fill-opacity":
						this.Fill.SetFillOpacity(value, precedence);
						break;
					case "opacity":
						if (own)
						{
							float opacity;
							if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out opacity))
								this.Opacity = Math.Max(0, Math.Min(1, opacity));
							this.Fill.SetStrokeOpacity(value, precedence);
							this.Stroke.SetAlphaValue(value, precedence);
						}
						break;
					case "stroke":
						this.Stroke.SetColor(value, precedence);
						break;
					case "stroke-width":
						this.Stroke.SetWidth(value, precedence);
						break;
					case "stroke-linecap":
						this.Stroke.SetCap(value, precedence);
						break;
					case "stroke-linejoin":
						this.Stroke.SetJoin(value, precedence);
						break;
					case "stroke-miterlimit":
						this.Stroke.SetMiterLimit(value, precedence);
						break;
					case "stroke-dasharray":
						this.Stroke.SetDash(value, precedence);
						break;
					case "stroke-opacity":
						this.Stroke.SetAlpha(value, precedence);
						break;
					case "font-family":
						{
							string family = ResolveFamily(value);
							if (family != null)
								this.Font.SetFontFamily(family, precedence);
							break;
						}
					case "font-size":
						{
							float size = Px(value, this.parentFontSize, this.parentFontSize);
							if (size > 0)
								this.Font.SetFontSize(size, precedence);
							break;
						}
					case "font-style":
						this.Font.SetFontStyle(value, precedence);
						break;
					case "font-weight":
						{
							int weight;
							this.Font.SetFontWeight(value == "bold" || value == "bolder" ? 700 :
								int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out weight) ? weight : 400, precedence);
							break;
						}
					case "text-anchor":
						this.Layout.SetAnchor(value, precedence);
						break;
					case "direction":
						this.Layout.SetDirection(value, precedence);
						break;
				}
			}

			/// <summary>
			/// The first family of a <i>font-family</i> list that this machine has; else the stand-in the
			/// system offers for the first one (Mono substitutes a family it lacks); null when none loads.
			/// </summary>
			private static string ResolveFamily(string list)
			{
				string substitute = null;

				foreach (string item in list.Split(','))
				{
					string name = item.Trim().Trim('\'', '"').Trim();

					switch (name.ToLowerInvariant())
					{
						case "serif":
							return FontFamily.GenericSerif.Name;
						case "sans-serif":
							return FontFamily.GenericSansSerif.Name;
						case "monospace":
							return FontFamily.GenericMonospace.Name;
					}

					try
					{
						using (FontFamily family = new FontFamily(name))
						{
							if (string.Equals(family.Name, name, StringComparison.OrdinalIgnoreCase))
								return family.Name;

							substitute = substitute ?? family.Name;
						}
					}
					catch (ArgumentException)
					{
					}
				}

				return substitute;
			}
		}
		#endregion
	}
}
