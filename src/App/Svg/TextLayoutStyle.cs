namespace App.Svg
{
	/// <summary>
	/// Represents a set of SVG text layout attributes.
	/// </summary>
	internal struct TextLayoutStyle
	{
		#region Fields

		/// <summary>
		/// Precedence value for the anchor attribute.
		/// </summary>
		private StyleParser.Precedence anchorPrecedence;

		/// <summary>
		/// Precedence value for the direction attribute.
		/// </summary>
		private StyleParser.Precedence directionPrecedence;

		/// <summary>
		/// Precedence value for the orientation attribute.
		/// </summary>
		private StyleParser.Precedence orientationPrecedence;

		/// <summary>
		/// Precedence value for the baseline attribute.
		/// </summary>
		private StyleParser.Precedence baselinePrecedence;

		/// <summary>
		/// Anchor attribute.
		/// </summary>
		private string anchor;

		/// <summary>
		/// Direction attribute.
		/// </summary>
		private string direction;

		/// <summary>
		/// Orientation attribute.
		/// </summary>
		private string orientation;

		/// <summary>
		/// Baseline attribute.
		/// </summary>
		private string baseline;
		#endregion

		#region Constructors and Destructors
		/// <summary>
		/// Initializes a new instance of the <see cref="TextLayoutStyle" /> struct.
		/// </summary>
		/// <param name="anchor">The initial anchor attribute value.</param>
		internal TextLayoutStyle(string anchor)
		{
			// Every precedence starts at Default, so any setter call at Default or higher replaces
			// these values. The anchor comes from the caller, the other three from fixed defaults.
			anchorPrecedence = directionPrecedence = orientationPrecedence = baselinePrecedence = StyleParser.Precedence.Default;
			this.anchor = anchor;
			this.direction = "start";
			this.orientation = "auto";
			this.baseline = "baseline";
		}
		#endregion

		#region Public Properties

		/// <summary>
		/// Gets the <i>anchor</i> attribute.
		/// </summary>
		/// <value>
		/// The <i>anchor</i> attribute.
		/// </value>
		internal string Anchor
		{
			get { return this.anchor; }
		}

		/// <summary>
		/// Sets the value of the <i>anchor</i> attribute.
		/// </summary>
		/// <param name="value">The <i>anchor</i> attribute value.</param>
		/// <param name="precedence">Element full precedence.</param>
		internal void SetAnchor(string value, StyleParser.Precedence precedence)
		{
			// Equal precedence wins, so a later call at the same level overwrites an earlier one
			// and a lower one is ignored. The value is trimmed but not checked against allowed
			// keywords. value must not be null.
			if (precedence >= anchorPrecedence)
			{
				anchorPrecedence = precedence;
				this.anchor = value.Trim();
			}
		}

		/// <summary>
		/// Gets the <i>direction</i> attribute.
		/// </summary>
		/// <value>
		/// The <i>direction</i> attribute.
		/// </value>
		internal string Direction
		{
			get { return this.direction; }
		}

		/// <summary>
		/// Sets the value of the <i>direction</i> attribute.
		/// </summary>
		/// <param name="value">The <i>direction</i> attribute value.</param>
		/// <param name="precedence">Element full precedence.</param>
		internal void SetDirection(string value, StyleParser.Precedence precedence)
		{
			// Same rule as SetAnchor; on a copy of this struct the change is lost.
			if (precedence >= directionPrecedence)
			{
				directionPrecedence = precedence;
				this.direction = value.Trim();
			}
		}

		/// <summary>
		/// Gets the <i>orientation</i> attribute.
		/// </summary>
		/// <value>
		/// The <i>orientation</i> attribute.
		/// </value>
		internal string Orientation
		{
			get { return this.orientation; }
		}

		/// <summary>
		/// Sets the value of the <i>orientation</i> attribute.
		/// </summary>
		/// <param name="value">The <i>orientation</i> attribute value.</param>
		/// <param name="precedence">Element full precedence.</param>
		internal void SetOrientation(string value, StyleParser.Precedence precedence)
		{
			// Same rule as SetAnchor; any trimmed string is stored.
			if (precedence >= orientationPrecedence)
			{
				orientationPrecedence = precedence;
				this.orientation = value.Trim();
			}
		}

		/// <summary>
		/// Gets the <i>baseline</i> attribute.
		/// </summary>
		/// <value>
		/// The <i>baseline</i> attribute.
		/// </value>
		internal string Baseline
		{
			get { return this.baseline; }
		}

		/// <summary>
		/// Sets the value of the <i>baseline</i> attribute.
		/// </summary>
		/// <param name="value">The <i>baseline</i> attribute value.</param>
		/// <param name="precedence">Element full precedence.</param>
		internal void SetBaseline(string value, StyleParser.Precedence precedence)
		{
			// Same rule as SetAnchor; any trimmed string is stored.
			if (precedence >= baselinePrecedence)
			{
				baselinePrecedence = precedence;
				this.baseline = value.Trim();
			}
		}
		#endregion
	}
}
