namespace App.Svg
{
	using System;
	using System.Globalization;

	/// <summary>
	/// Represents a CSS <i>Length</i> structure.
	/// </summary>
	/// <seealso href="http://www.w3.org/TR/wd-css2/syndata.html#value-def-length">CSS 2.1 Syndata</seealso>
	internal struct Length
	{
		#region Fields

		/// <summary>
		/// The value of this length structure.
		/// </summary>
		private float number;

		/// <summary>
		/// The unit of this length structure.
		/// </summary>
		private LengthUnit unit;
		#endregion

		#region Constructors and Destructors
		/// <summary>
		/// Initializes a new instance of the <see cref="Length" /> struct from the specified value of type <i><see cref="float"/></i> with the default <see cref="LengthUnit.Px"/> unit identifier.
		/// </summary>
		/// <param name="value">The value of this length structure.</param>
		internal Length(float value)
		{
			// A bare number is taken as pixels.
			number = value;
			unit = LengthUnit.Px;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Length" /> struct with the specified value and <i><see cref="LengthUnit"/></i>.
		/// </summary>
		/// <param name="value">The value of this length structure.</param>
		/// <param name="valueType">The type of this length structure.</param>
		internal Length(float value, LengthUnit valueType)
		{
			number = value;
			unit = valueType;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Length" /> struct from the specified value of type <i><see cref="Length"/></i>
		/// and Boolean <paramref name="convertToPercentage"/> parameter, which, if <i><c>true</c></i>, converts the specified CSS <i><see cref="Length"/></i> to its percentage value.
		/// </summary>
		/// <param name="length">A CSS <i><see cref="Length" /></i> structure.</param>
		/// <param name="convertToPercentage">Specifies whether to convert the specified CSS <i><see cref="Length" /></i> to <i>Percentage</i> type.</param>
		internal Length(Length length, bool convertToPercentage)
		{
			// The unit is decided below; only the number is copied here.
			number = length.Value;

			if (convertToPercentage)
			{
				// A value that is not already a percentage is treated as a fraction: 0.25 in any
				// unit becomes 25%. An existing percentage keeps its number, so converting twice
				// does not multiply twice.
				if (length.Unit != LengthUnit.Percent)
					number *= 100;

				unit = LengthUnit.Percent;
				return;
			}

			unit = length.Unit;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Length" /> struct from a string representation of a value.
		/// </summary>
		/// <param name="value">The string representation of the value.</param>
		internal Length(string value)
		{
			// value must not be null, and SplitValue must return at least one token.
			var tokens = StyleParser.SplitValue(value.Trim());
			// The TryParse result is ignored: an unparsable number yields 0. Invariant culture
			// keeps "." as the decimal separator.
			float.TryParse(tokens[0], NumberStyles.Float, CultureInfo.InvariantCulture, out number);

			// Px is set before ParseUnit because a struct constructor must assign every field
			// before it calls an instance method.
			unit = LengthUnit.Px;
			this.ParseUnit(tokens);
		}

		/// <summary>
		/// Gets the length type.
		/// </summary>
		/// <param name="tokens">Array that holds <i>Length</i> type as string.</param>
		private void ParseUnit(string[] tokens)
		{
			// Only exactly two tokens carry a unit; "12" or a longer token list falls back to
			// pixels.
			if (tokens.Length == 2)
			{
				// The unit is trimmed and lowercased, so "PX" and "Em" are accepted. Any other
				// unit throws NotSupportedException; parsing never produces Unknown.
				switch (tokens[1].Trim().ToLower())
				{
					case "em":
						unit = LengthUnit.Em;
						break;
					case "ex":
						unit = LengthUnit.Ex;
						break;
					case "%":
						unit = LengthUnit.Percent;
						break;
					case "cm":
						unit = LengthUnit.Cm;
						break;
					case "mm":
						unit = LengthUnit.Mm;
						break;
					case "in":
						unit = LengthUnit.In;
						break;
					case "px":
						unit = LengthUnit.Px;
						break;
					case "pt":
						unit = LengthUnit.Pt;
						break;
					case "pc":
						unit = LengthUnit.Pc;
						break;
					default:
						throw new NotSupportedException(tokens[1]);
				}
			}
			else
			{
				unit = LengthUnit.Px;
			}
		}
		#endregion

		#region Enums
		/// <summary>
		/// Represents a <i>LengthUnit</i> enumeration.
		/// </summary>
		internal enum LengthUnit
		{
			/// <summary>
			/// Relative to the font-size of the element
			/// </summary>
			Em,
			/// <summary>
			/// Relative to the x-height of the element's font
			/// </summary>
			Ex,
			/// <summary>
			/// Pixels
			/// </summary>
			Px,
			/// <summary>
			/// Inches (1in = 2.54cm = 96px)
			/// </summary>
			In,
			/// <summary>
			/// Centimeters (1cm = 96px/2.54)
			/// </summary>
			Cm,
			/// <summary>
			/// Millimeters (1mm = 1/10th of 1cm)
			/// </summary>
			Mm,
			/// <summary>
			/// Points (1pt = 1/72nd of 1in)
			/// </summary>
			Pt,
			/// <summary>
			/// Picas (1pc = 12pt)
			/// </summary>
			Pc,
			/// <summary>
			/// A percentage relative to another value
			/// </summary>
			Percent,
			/// <summary>
			/// Unknown unit
			/// </summary>
			Unknown,
		}
		#endregion

		#region Public Properties

		/// <summary>
		/// Gets the value of this length structure.
		/// </summary>
		/// <value>
		/// The value of this length structure.
		/// </value>
		internal float Value
		{
			get { return number; }
		}

		/// <summary>
		/// Gets the type of this length.
		/// </summary>
		/// <value>
		/// The type of this length.
		/// </value>
		internal LengthUnit Unit
		{
			get { return unit; }
		}
		#endregion
	}
}
