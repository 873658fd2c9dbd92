namespace App.Svg
{
	using System.Drawing;

	/// <summary>
	/// Represents an SVG <i>stroke</i> element structure.
	/// </summary>
	/// <seealso href="https://w3c.github.io/svgwg/svg2-draft/painting.html#StrokeProperty">SVG 2 Painting: Filling, Stroking and Marker Symbols</seealso>
	internal struct StrokeStyle
	{
		#region Fields

		/// <summary>
		/// Precedence value for Color attribute.
		/// </summary>
		private StyleParser.Precedence colorPrecedence;

		/// <summary>
		/// Precedence value for stroke-width attribute.
		/// </summary>
		private StyleParser.Precedence widthPrecedence;

		/// <summary>
		/// Precedence value for stroke-linecap attribute.
		/// </summary>
		private StyleParser.Precedence capPrecedence;

		/// <summary>
		/// Precedence value for stroke-linejoin attribute.
		/// </summary>
		private StyleParser.Precedence joinPrecedence;

		/// <summary>
		/// Precedence value for stroke-miterlimit attribute.
		/// </summary>
		private StyleParser.Precedence miterLimitPrecedence;

		/// <summary>
		/// Precedence value for stroke-dasharray attribute.
		/// </summary>
		private StyleParser.Precedence dashPrecedence;

		/// <summary>
		/// Precedence value for stroke-dashoffset attribute.
		/// </summary>
		private StyleParser.Precedence dashOffsetPrecedence;

		/// <summary>
		/// Precedence value for stroke-opacity attribute.
		/// </summary>
		private StyleParser.Precedence alphaPrecedence;

		/// <summary>
		/// Precedence value for the additional alpha value.
		/// </summary>
		private StyleParser.Precedence alphaValuePrecedence;

		/// <summary>
		/// Color attribute.
		/// </summary>
		private string color;

		/// <summary>
		/// stroke-width attribute.
		/// </summary>
		private string width;

		/// <summary>
		/// stroke-linecap attribute.
		/// </summary>
		private string cap;

		/// <summary>
		/// stroke-linejoin attribute.
		/// </summary>
		private string join;

		/// <summary>
		/// stroke-miterlimit attribute.
		/// </summary>
		private string miterLimit;

		/// <summary>
		/// stroke-dasharray attribute.
		/// </summary>
		private string dash;

		/// <summary>
		/// stroke-dashoffset attribute.
		/// </summary>
		private string dashOffset;

		/// <summary>
		/// stroke-opacity attribute.
		/// </summary>
		private string alpha;

		/// <summary>
		/// Additional alpha value.
		/// </summary>
		private string alphaValue;
		#endregion

		#region Constructors and Destructors
		/// <summary>
		/// Initializes a new instance of the <see cref="StrokeStyle" /> struct.
		/// </summary>
		/// <param name="color">Stroke color.</param>
		internal StrokeStyle(string color)
		{
			// Every precedence starts at Default, so any setter call at Default or higher replaces
			// the defaults below.
			colorPrecedence = widthPrecedence = capPrecedence = joinPrecedence = miterLimitPrecedence = dashPrecedence = dashOffsetPrecedence = alphaPrecedence = alphaValuePrecedence = StyleParser.Precedence.Default;
			this.color = color;
			this.width = "1";
			this.cap = "butt";
			this.join = "miter";
			this.miterLimit = "4";
			this.dash = "none";
			this.dashOffset = "0";
			this.alpha = "1";
			// The extra alpha starts at "1", so on its own it leaves the pen opaque.
			this.alphaValue = "1";
		}
		#endregion

		#region Public Properties

		/// <summary>
		/// Gets the <i>stroke</i> attribute.
		/// </summary>
		/// <value>
		/// The <i>stroke</i> attribute.
		/// </value>
		internal string Color
		{
			get { return this.color; }
		}

		/// <summary>
		/// Sets the value of the <i>stroke</i> attribute.
		/// </summary>
		/// <param name="value">The <i>stroke</i> attribute value.</param>
		/// <param name="precedence">Element full precedence.</param>
		internal void SetColor(string value, StyleParser.Precedence precedence)
		{
			// Equal precedence wins, so a later call at the same level overwrites an earlier one
			// and a lower one is ignored. On a copy of this struct the change is lost. value must
			// not be null.
			if (precedence >= colorPrecedence)
			{
				colorPrecedence = precedence;
				this.color = value.Trim();
			}
		}

		/// <summary>
		/// Gets the <i>stroke-width</i> attribute.
		/// </summary>
		/// <value>
		/// The <i>stroke-width</i> attribute.
		/// </value>
		internal string Width
		{
			get { return this.width; }
		}

		/// <summary>
		/// Sets the value of the <i>stroke-width</i> attribute.
		/// </summary>
		/// <param name="value">The <i>stroke-width</i> attribute value.</param>
		/// <param name="precedence">Element full precedence.</param>
		internal void SetWidth(string value, StyleParser.Precedence precedence)
		{
			// The width is kept as text and parsed only in CreatePen, so an unsupported unit fails
			// there, not here.
			if (precedence >= widthPrecedence)
			{
				widthPrecedence = precedence;
				this.width = value.Trim();
			}
		}

		/// <summary>
		/// Gets the <i>stroke-linecap</i> attribute.
		/// </summary>
		/// <value>
		/// The <i>stroke-linecap</i> attribute.
		/// </value>
		internal string Cap
		{
			get { return this.cap; }
		}

		/// <summary>
		/// Sets the value of the <i>stroke-linecap</i> attribute.
		/// </summary>
		/// <param name="value">The <i>stroke-linecap</i> attribute value.</param>
		/// <param name="precedence">Element full precedence.</param>
		internal void SetCap(string value, StyleParser.Precedence precedence)
		{
			if (precedence >= capPrecedence)
			{
				capPrecedence = precedence;
				this.cap = value.Trim();
			}
		}

		/// <summary>
		/// Gets the <i>stroke-linejoin</i> attribute.
		/// </summary>
		/// <value>
		/// The <i>stroke-linejoin</i> attribute.
		/// </value>
		internal string Join
		{
			get { return this.join; }
		}

		/// <summary>
		/// Sets the value of the <i>stroke-linejoin</i> attribute.
		/// </summary>
		/// <param name="value">The <i>stroke-linejoin</i> attribute value.</param>
		/// <param name="precedence">Element full precedence.</param>
		internal void SetJoin(string value, StyleParser.Precedence precedence)
		{
			if (precedence >= joinPrecedence)
			{
				joinPrecedence = precedence;
				this.join = value.Trim();
			}
		}

		/// <summary>
		/// Gets the <i>stroke-miterlimit</i> attribute.
		/// </summary>
		/// <value>
		/// The <i>stroke-miterlimit</i> attribute.
		/// </value>
		internal string MiterLimit
		{
			get { return this.miterLimit; }
		}

		/// <summary>
		/// Sets the value of the <i>stroke-miterlimit</i> attribute.
		/// </summary>
		/// <param name="value">The <i>stroke-miterlimit</i> attribute value.</param>
		/// <param name="precedence">Element full precedence.</param>
		internal void SetMiterLimit(string value, StyleParser.Precedence precedence)
		{
			if (precedence >= miterLimitPrecedence)
			{
				miterLimitPrecedence = precedence;
				this.miterLimit = value.Trim();
			}
		}

		/// <summary>
		/// Gets the <i>stroke-dasharray</i> attribute.
		/// </summary>
		/// <value>
		/// The <i>stroke-dasharray</i> attribute.
		/// </value>
		internal string Dash
		{
			get { return this.dash; }
		}

		/// <summary>
		/// Sets the value of the <i>stroke-dasharray</i> attribute.
		/// </summary>
		/// <param name="value">The <i>stroke-dasharray</i> attribute value.</param>
		/// <param name="precedence">Element full precedence.</param>
		internal void SetDash(string value, StyleParser.Precedence precedence)
		{
			// Only the exact string "none" turns dashing off in CreatePen; "None" or "" are handed
			// to ParseDashPattern.
			if (precedence >= dashPrecedence)
			{
				dashPrecedence = precedence;
				this.dash = value.Trim();
			}
		}
		/// <summary>
		/// Gets the <i>stroke-dashoffset</i> attribute.
		/// </summary>
		/// <value>
		/// The <i>stroke-dashoffset</i> attribute.
		/// </value>
		internal string DashOffset
		{
			get { return this.dashOffset; }
		}

		/// <summary>
		/// Sets the value of the <i>stroke-dashoffset</i> attribute.
		/// </summary>
		/// <param name="value">The <i>stroke-dashoffset</i> attribute value.</param>
		/// <param name="precedence">Element full precedence.</param>
		internal void SetDashOffset(string value, StyleParser.Precedence precedence)
		{
			if (precedence >= dashOffsetPrecedence)
			{
				dashOffsetPrecedence = precedence;
				this.dashOffset = value.Trim();
			}
		}
		/// <summary>
		/// Gets the <i>stroke-opacity</i> attribute.
		/// </summary>
		/// <value>
		/// The <i>stroke-opacity</i> attribute.
		/// </value>
		internal string Alpha
		{
			get { return this.alpha; }
		}

		/// <summary>
		/// Sets the value of the <i>stroke-opacity</i> attribute.
		/// </summary>
		/// <param name="value">The <i>stroke-opacity</i> attribute value.</param>
		/// <param name="precedence">Element full precedence.</param>
		internal void SetAlpha(string value, StyleParser.Precedence precedence)
		{
			if (precedence >= alphaPrecedence)
			{
				alphaPrecedence = precedence;
				this.alpha = value.Trim();
			}
		}

		/// <summary>
		/// Gets the additional alpha value.
		/// </summary>
		/// <value>
		/// The additional alpha value.
		/// </value>
		internal string AlphaValue
		{
			get { return this.alphaValue; }
		}

		/// <summary>
		/// Sets the additional alpha value.
		/// </summary>
		/// <param name="value">The alpha value.</param>
		/// <param name="precedence">Element full precedence.</param>
		internal void SetAlphaValue(string value, StyleParser.Precedence precedence)
		{
			// Same precedence rule as the other setters; this alpha is combined with
			// stroke-opacity only in the overload of CreatePen that takes no brush.
			if (precedence >= alphaValuePrecedence)
			{
				alphaValuePrecedence = precedence;
				this.alphaValue = value.Trim();
			}
		}
		#endregion

		#region Public Methods
		/// <summary>
		/// Creates a SVG colored pen from the current structure.
		/// </summary>
		/// <param name="brush">The <see cref="Brush"/> object to use in rendering.</param>
		/// <param name="size">The <i><see cref="SizeF" /></i> structure to compute the proportion.</param>
		/// <param name="fontSize">The font size that em and ex widths refer to.</param>
		internal Pen CreatePen(Brush brush, SizeF size, float fontSize)
		{
			// The color only gates creation here; the pen's paint comes from brush, so
			// stroke-opacity and the extra alpha are not applied. No color means a null pen.
			var strokeColor = StyleParser.ParseColor(this.color);

			if (strokeColor != null)
			{
				// An unsupported unit in the width throws NotSupportedException; an unparsable
				// number gives a width of 0. Percentages and em/ex values are resolved against
				// size.Width and fontSize.
				var lengthX = new Length(this.width);
				var pen = new Pen(brush, SvgHelper.ToPixels(lengthX, size.Width, fontSize));

				// The miter limit and the join are parsed from text on every call; the stored
				// strings stay unchanged.
				pen.MiterLimit = StyleParser.ParseFloat(this.miterLimit);
				pen.LineJoin = StyleParser.ParseLineJoin(this.join);

				// SVG has one linecap for both ends, so start and end share it.
				var lineCap = StyleParser.ParseLineCap(this.cap);
				pen.StartCap = lineCap;
				pen.EndCap = lineCap;

				// The dash offset is applied only together with a dash pattern; with "none" the
				// line is solid and the offset is skipped.
				if (this.dash != "none")
				{
					pen.DashPattern = StyleParser.ParseDashPattern(this.dash);
					pen.DashOffset = StyleParser.ParseFloat(this.dashOffset);
				}

				// The caller owns the returned Pen and must dispose it.
				return pen;
			}

			return null;
		}

		/// <summary>
		/// Creates a SVG colored pen from the current structure.
		/// </summary>
		/// <param name="size">The <i><see cref="SizeF" /></i> structure to compute the proportion.</param>
		/// <param name="fontSize">The font size that em and ex widths refer to.</param>
		internal Pen CreatePen(SizeF size, float fontSize)
		{
			// A color that cannot be parsed yields a null pen, so callers must check for null.
			var strokeColor = StyleParser.ParseColor(this.color);

			if (strokeColor != null)
			{
				var lengthX = new Length(this.width);
				var penColor = strokeColor.Value;

				// Apply opacity
				if (this.alpha != "1" || this.alphaValue != "1")
				{
					// Both alphas feed one value whenever either differs from the exact string
					// "1". The int cast must land in 0 to 255, or FromArgb throws.
					penColor = System.Drawing.Color.FromArgb(
						(int)StyleParser.ComputeAlpha(new[] { this.alpha, this.alphaValue }),
						strokeColor.Value
					);
				}

				// The width follows the same rules as in the brush overload; the caller owns and
				// disposes the returned Pen.
				var pen = new Pen(penColor, SvgHelper.ToPixels(lengthX, size.Width, fontSize));

				pen.MiterLimit = StyleParser.ParseFloat(this.miterLimit);
				pen.LineJoin = StyleParser.ParseLineJoin(this.join);

				var lineCap = StyleParser.ParseLineCap(this.cap);
				pen.StartCap = lineCap;
				pen.EndCap = lineCap;

				// Dashing is skipped only for the exact string "none"; the offset is never applied
				// without a pattern.
				if (this.dash != "none")
				{
					pen.DashPattern = StyleParser.ParseDashPattern(this.dash);
					pen.DashOffset = StyleParser.ParseFloat(this.dashOffset);
				}

				return pen;
			}

			return null;
		}
		#endregion
	}
}
