namespace App.Svg
{
	using System.Drawing;

	/// <summary>
	/// Represents an SVG <i>font</i> element structure.
	/// </summary>
	/// <seealso href="https://w3c.github.io/svgwg/svg2-draft/text.html#FontProperty">SVG 2 Text</seealso>
	internal struct FontDescriptor
	{
		#region Fields

		/// <summary>
		/// Precedence value for font-family attribute.
		/// </summary>
		private StyleParser.Precedence familyPrecedence;

		/// <summary>
		/// Precedence value for font-style attribute.
		/// </summary>
		private StyleParser.Precedence stylePrecedence;

		/// <summary>
		/// Precedence value for font-variant attribute.
		/// </summary>
		private StyleParser.Precedence variantPrecedence;

		/// <summary>
		/// Precedence value for font-weight attribute.
		/// </summary>
		private StyleParser.Precedence weightPrecedence;

		/// <summary>
		/// Precedence value for font-stretch attribute.
		/// </summary>
		private StyleParser.Precedence stretchPrecedence;

		/// <summary>
		/// Precedence value for font-size attribute.
		/// </summary>
		private StyleParser.Precedence sizePrecedence;

		/// <summary>
		/// Precedence value for text-decoration attribute.
		/// </summary>
		private StyleParser.Precedence decorationPrecedence;

		/// <summary>
		/// Precedence value for text-transform attribute.
		/// </summary>
		private StyleParser.Precedence transformPrecedence;

		/// <summary>
		/// The font-family attribute.
		/// </summary>
		private string fontFamily;

		/// <summary>
		/// The font-style attribute.
		/// </summary>
		private string fontStyle;

		/// <summary>
		/// The font-variant attribute.
		/// </summary>
		private string fontVariant;

		/// <summary>
		/// The font-weight attribute.
		/// </summary>
		private int fontWeight;

		/// <summary>
		/// The font-stretch attribute.
		/// </summary>
		private string fontStretch;

		/// <summary>
		/// The font-size attribute.
		/// </summary>
		private float fontSize;

		/// <summary>
		/// The text-decoration attribute.
		/// </summary>
		private string textDecoration;

		/// <summary>
		/// The text-transform attribute.
		/// </summary>
		private string textTransform;
		#endregion

		#region Constructors and Destructors
		/// <summary>
		/// Initializes a new instance of the <see cref="FontDescriptor" /> struct.
		/// </summary>
		/// <param name="fontFamily">Font family name.</param>
		internal FontDescriptor(string fontFamily)
		{
			// All precedences start at Default, so any setter call at Default or higher replaces
			// the defaults below.
			familyPrecedence = stylePrecedence = variantPrecedence = weightPrecedence = stretchPrecedence = sizePrecedence = decorationPrecedence = transformPrecedence = StyleParser.Precedence.Default;
			this.fontFamily = fontFamily;
			this.fontStyle = "normal";
			this.fontVariant = "normal";
			// 400 is below the bold threshold in CreateFont, so the default font is not bold.
			this.fontWeight = 400;
			this.fontStretch = "normal";
			// The default size of 16 is handed to the Font constructor unchanged.
			this.fontSize = 16.0f;
			this.textDecoration = "none";
			// text-transform starts as an empty string, not "none".
			this.textTransform = "";
		}
		#endregion

		#region Public Properties

		/// <summary>
		/// Gets the <i>font-family</i> attribute.
		/// </summary>
		/// <value>
		/// The <i>font-family</i> attribute.
		/// </value>
		internal string FontFamily
		{
			get { return this.fontFamily; }
		}

		/// <summary>
		/// Sets the value of the <i>font-family</i> attribute.
		/// </summary>
		/// <param name="value">The <i>font-family</i> attribute value.</param>
		/// <param name="precedence">Element full precedence.</param>
		internal void SetFontFamily(string value, StyleParser.Precedence precedence)
		{
			// Equal precedence wins, so a later call at the same level overwrites an earlier one
			// and a lower one is ignored. On a copy of this struct the change is lost. value must
			// not be null.
			if (precedence >= familyPrecedence)
			{
				familyPrecedence = precedence;
				this.fontFamily = value.Trim();
			}
		}

		/// <summary>
		/// Gets the <i>font-style</i> attribute.
		/// </summary>
		/// <value>
		/// The <i>font-style</i> attribute.
		/// </value>
		internal string FontStyle
		{
			get { return this.fontStyle; }
		}

		/// <summary>
		/// Sets the value of the <i>font-style</i> attribute.
		/// </summary>
		/// <param name="value">The <i>font-style</i> attribute value.</param>
		/// <param name="precedence">Element full precedence.</param>
		internal void SetFontStyle(string value, StyleParser.Precedence precedence)
		{
			if (precedence >= stylePrecedence)
			{
				stylePrecedence = precedence;
				this.fontStyle = value.Trim();
			}
		}

		/// <summary>
		/// Gets the <i>font-variant</i> attribute.
		/// </summary>
		/// <value>
		/// The <i>font-variant</i> attribute.
		/// </value>
		internal string FontVariant
		{
			get { return this.fontVariant; }
		}

		/// <summary>
		/// Sets the value of the <i>font-variant</i> attribute.
		/// </summary>
		/// <param name="value">The <i>font-variant</i> attribute value.</param>
		/// <param name="precedence">Element full precedence.</param>
		internal void SetFontVariant(string value, StyleParser.Precedence precedence)
		{
			if (precedence >= variantPrecedence)
			{
				variantPrecedence = precedence;
				this.fontVariant = value.Trim();
			}
		}

		/// <summary>
		/// Gets the <i>font-weight</i> attribute.
		/// </summary>
		/// <value>
		/// The <i>font-weight</i> attribute.
		/// </value>
		internal int FontWeight
		{
			get { return this.fontWeight; }
		}

		/// <summary>
		/// Sets the value of the <i>font-weight</i> attribute.
		/// </summary>
		/// <param name="value">The <i>font-weight</i> attribute value.</param>
		/// <param name="precedence">Element full precedence.</param>
		internal void SetFontWeight(int value, StyleParser.Precedence precedence)
		{
			// Any int is accepted without a range check; only whether it reaches 600 matters in
			// CreateFont.
			if (precedence >= weightPrecedence)
			{
				weightPrecedence = precedence;
				this.fontWeight = value;
			}
		}

		/// <summary>
		/// Gets the <i>font-stretch</i> attribute.
		/// </summary>
		/// <value>
		/// The <i>font-stretch</i> attribute.
		/// </value>
		internal string FontStretch
		{
			get { return this.fontStretch; }
		}

		/// <summary>
		/// Sets the value of the <i>font-stretch</i> attribute.
		/// </summary>
		/// <param name="value">The <i>font-stretch</i> attribute value.</param>
		/// <param name="precedence">Element full precedence.</param>
		internal void SetFontStretch(string value, StyleParser.Precedence precedence)
		{
			if (precedence >= stretchPrecedence)
			{
				stretchPrecedence = precedence;
				this.fontStretch = value.Trim();
			}
		}

		/// <summary>
		/// Gets the <i>font-size</i> attribute.
		/// </summary>
		/// <value>
		/// The <i>font-size</i> attribute.
		/// </value>
		internal float FontSize
		{
			get { return this.fontSize; }
		}

		/// <summary>
		/// Sets the value of the <i>font-size</i> attribute.
		/// </summary>
		/// <param name="value">The <i>font-size</i> attribute value.</param>
		/// <param name="precedence">Element full precedence.</param>
		internal void SetFontSize(float value, StyleParser.Precedence precedence)
		{
			// No validation here; CreateFont passes the size to the Font constructor, which throws
			// for zero, negative, infinite or NaN sizes.
			if (precedence >= sizePrecedence)
			{
				sizePrecedence = precedence;
				this.fontSize = value;
			}
		}

		/// <summary>
		/// Gets the <i>text-decoration</i> attribute.
		/// </summary>
		/// <value>
		/// The <i>text-decoration</i> attribute.
		/// </value>
		internal string TextDecoration
		{
			get { return this.textDecoration; }
		}

		/// <summary>
		/// Sets the value of the <i>text-decoration</i> attribute.
		/// </summary>
		/// <param name="value">The <i>text-decoration</i> attribute value.</param>
		/// <param name="precedence">Element full precedence.</param>
		internal void SetTextDecoration(string value, StyleParser.Precedence precedence)
		{
			// Stored only; CreateFont does not read text-decoration, variant, stretch or
			// transform.
			if (precedence >= this.decorationPrecedence)
			{
				this.decorationPrecedence = precedence;
				this.textDecoration = value.Trim();
			}
		}

		/// <summary>
		/// Gets the <i>text-transform</i> attribute.
		/// </summary>
		/// <value>
		/// The <i>text-transform</i> attribute.
		/// </value>
		internal string TextTransform
		{
			get { return this.textTransform; }
		}

		/// <summary>
		/// Sets the value of the <i>text-transform</i> attribute.
		/// </summary>
		/// <param name="value">The <i>text-transform</i> attribute value.</param>
		/// <param name="precedence">Element full precedence.</param>
		internal void SetTextTransform(string value, StyleParser.Precedence precedence)
		{
			if (precedence >= this.transformPrecedence)
			{
				this.transformPrecedence = precedence;
				this.textTransform = value.Trim();
			}
		}
		#endregion

		#region Public Methods
		/// <summary>
		/// Creates a font from the current structure.
		/// </summary>
		internal Font CreateFont()
		{
			// The style comes from font-style alone; weight is folded in next.
			var style = StyleParser.ParseFontStyle(this.fontStyle);

			// The weight maps to a single bold flag: 600 or more is bold (700 gives bold) and 599
			// or less is not (400 gives regular).
			if (this.fontWeight >= 600)
				style |= System.Drawing.FontStyle.Bold;

			// This constructor measures the size in points. An unknown family name gets a
			// substitute font instead of an exception.
			return new Font(this.fontFamily, this.fontSize, style);
		}
		#endregion
	}
}
