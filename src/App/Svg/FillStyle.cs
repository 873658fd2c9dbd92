namespace App.Svg
{
	/// <summary>
	/// Represents an SVG <i>fill</i> element structure.
	/// </summary>
	/// <seealso href="https://w3c.github.io/svgwg/svg2-draft/painting.html#FillProperty">SVG 2 Painting: Filling, Stroking and Marker Symbols</seealso>
	internal struct FillStyle
	{
		#region Constructors and Destructors
		/// <summary>
		/// Initializes a new instance of the <see cref="FillStyle" /> struct.
		/// </summary>
		internal FillStyle(string color)
		{
			// Every precedence starts at Default, so the first setter call at Default or higher
			// replaces the initial values below.
			colorPrecedence = fillRulePrecedence = fillOpacityPrecedence = strokeOpacityPrecedence = StyleParser.Precedence.Default;
			this.color = color;
			this.fillRule = "nonzero";
			this.fillOpacity = "1";
			this.strokeOpacity = "1";
		}
		#endregion

		#region Fields

		/// <summary>
		/// Precedence value for Color attribute.
		/// </summary>
		private StyleParser.Precedence colorPrecedence;

		/// <summary>
		/// Precedence value for fill-rule attribute.
		/// </summary>
		private StyleParser.Precedence fillRulePrecedence;

		/// <summary>
		/// Precedence value for fill-opacity attribute.
		/// </summary>
		private StyleParser.Precedence fillOpacityPrecedence;

		/// <summary>
		/// Precedence value for stroke-opacity attribute.
		/// </summary>
		private StyleParser.Precedence strokeOpacityPrecedence;

		/// <summary>
		/// Value of the fill color attribute.
		/// </summary>
		private string color;

		/// <summary>
		/// Value of the fill-rule attribute.
		/// </summary>
		private string fillRule;

		/// <summary>
		/// Value of the fill-opacity attribute.
		/// </summary>
		private string fillOpacity;

		/// <summary>
		/// Value of the stroke-opacity attribute.
		/// </summary>
		private string strokeOpacity;
		#endregion

		#region Public Properties

		/// <summary>
		/// Gets the <i>fill</i> attribute.
		/// </summary>
		/// <value>
		/// The <i>fill</i> attribute.
		/// </value>
		internal string Color
		{
			get { return this.color; }
		}

		/// <summary>
		/// Sets the value of the <i>fill</i> attribute.
		/// </summary>
		/// <param name="value">The <i>fill</i> attribute value.</param>
		/// <param name="precedence">Element full precedence.</param>
		internal void SetColor(string value, StyleParser.Precedence precedence)
		{
			// Equal precedence wins here, so a later call at the same level overwrites an earlier
			// one, and a lower one is ignored. Because this is a struct, calling a setter on a
			// copy changes only that copy. value must not be null.
			if (precedence >= colorPrecedence)
			{
				colorPrecedence = precedence;
				this.color = value.Trim();
			}
		}

		/// <summary>
		/// Gets the <i>fill-rule</i> attribute.
		/// </summary>
		/// <value>
		/// The <i>fill-rule</i> attribute.
		/// </value>
		internal string FillRule
		{
			get { return this.fillRule; }
		}

		/// <summary>
		/// Sets the value of the <i>fill-rule</i> attribute.
		/// </summary>
		/// <param name="value">The <i>fill-rule</i> attribute value.</param>
		/// <param name="precedence">Element full precedence.</param>
		internal void SetFillRule(string value, StyleParser.Precedence precedence)
		{
			// Same rule as SetColor: equal or higher precedence replaces the value; value must not
			// be null.
			if (precedence >= fillRulePrecedence)
			{
				fillRulePrecedence = precedence;
				this.fillRule = value.Trim();
			}
		}

		/// <summary>
		/// Gets the <i>fill-opacity</i> attribute.
		/// </summary>
		/// <value>
		/// The <i>fill-opacity</i> attribute.
		/// </value>
		internal string FillOpacity
		{
			get { return this.fillOpacity; }
		}

		/// <summary>
		/// Sets the value of the <i>fill-opacity</i> attribute.
		/// </summary>
		/// <param name="value">The <i>fill-opacity</i> attribute value.</param>
		/// <param name="precedence">Element full precedence.</param>
		internal void SetFillOpacity(string value, StyleParser.Precedence precedence)
		{
			// Same rule as SetColor; the value is stored trimmed but not validated as a number.
			if (precedence >= fillOpacityPrecedence)
			{
				fillOpacityPrecedence = precedence;
				this.fillOpacity = value.Trim();
			}
		}

		/// <summary>
		/// Gets the <i>stroke-opacity</i> attribute.
		/// </summary>
		/// <value>
		/// The <i>stroke-opacity</i> attribute.
		/// </value>
		internal string StrokeOpacity
		{
			get { return this.strokeOpacity; }
		}

		/// <summary>
		/// Sets the value of the <i>stroke-opacity</i> attribute.
		/// </summary>
		/// <param name="value">The <i>stroke-opacity</i> attribute value.</param>
		/// <param name="precedence">Element full precedence.</param>
		internal void SetStrokeOpacity(string value, StyleParser.Precedence precedence)
		{
			// Same rule as SetColor; the value is stored trimmed but not validated as a number.
			if (precedence >= strokeOpacityPrecedence)
			{
				strokeOpacityPrecedence = precedence;
				this.strokeOpacity = value.Trim();
			}
		}
		#endregion

		#region Public Methods
		/// <summary>
		/// Creates an SVG colored fill paint from the current structure.
		/// </summary>
		/// <returns>The corresponding colored fill paint.</returns>
		internal FillPaint CreateBrush()
		{
			// When the color cannot be parsed this method returns null, so callers must handle a
			// missing paint.
			var fillColor = StyleParser.ParseColor(this.color);

			if (fillColor != null)
			{
				// Apply opacity
				if (this.fillOpacity != "1" || this.strokeOpacity != "1")
				{
					// Both opacities feed one alpha whenever either differs from the exact string
					// "1", so "1.0" also takes this path. The result is cast to int, and FromArgb
					// throws unless it lies in 0 to 255.
					return new SolidFillPaint(System.Drawing.Color.FromArgb(
						(int)StyleParser.ComputeAlpha(new[] { this.fillOpacity, this.strokeOpacity }), fillColor.Value)
					);
				}

				// Both opacities are exactly "1": the parsed color keeps its own alpha.
				return new SolidFillPaint(fillColor.Value);
			}

			return null;
		}
		#endregion
	}
}
