namespace App.Svg
{
	using System;
	using System.Globalization;

	/// <summary>
	/// Represents a CSS <i>Angle</i> structure.
	/// </summary>
	internal struct Angle
	{
		#region Fields

		/// <summary>
		/// The numeric value of the angle.
		/// </summary>
		private float number;

		/// <summary>
		/// The unit of the angle.
		/// </summary>
		private AngleUnit unit;
		#endregion

		#region Constructors and Destructors
		/// <summary>
		/// Initializes a new instance of the <see cref="Angle" /> struct from a string representation of a value.
		/// </summary>
		/// <param name="value">The string representation of the value.</param>
		internal Angle(string value)
		{
			// tokens[0] is read without a length check, so value must not be null and SplitValue
			// must return at least one token.
			var tokens = StyleParser.SplitValue(value.Trim());
			// The TryParse result is ignored: an unparsable number leaves the value at 0.
			// Invariant culture makes "1.5" parse the same under any locale.
			float.TryParse(tokens[0], NumberStyles.Float, CultureInfo.InvariantCulture, out number);

			unit = AngleUnit.Unspecified;

			// Only a number followed by exactly one unit token sets the unit; a bare number, or
			// more than two tokens, stays Unspecified.
			if (tokens.Length == 2)
			{
				// Unit names are matched case-sensitively here, so "DEG" throws.
				switch (tokens[1])
				{
					case "deg":
						unit = AngleUnit.Degrees;
						break;
					case "grad":
						unit = AngleUnit.Gradians;
						break;
					case "rad":
						unit = AngleUnit.Radians;
						break;
					default:
						throw new NotSupportedException(tokens[1]);
				}
			}
		}
		#endregion

		#region Enums
		/// <summary>
		/// Represents an <i>AngleUnit</i> enumeration.
		/// </summary>
		internal enum AngleUnit
		{
			/// <summary>
			/// Degree
			/// </summary>
			Degrees,

			/// <summary>
			/// Gradians
			/// </summary>
			Gradians,

			/// <summary>
			/// Radians
			/// </summary>
			Radians,

			/// <summary>
			/// Omitted unit specifier
			/// </summary>
			Unspecified,
		}
		#endregion

		#region Public Properties

		/// <summary>
		/// Gets the numeric value of this angle structure.
		/// </summary>
		/// <value>
		/// The numeric value of this angle structure.
		/// </value>
		internal float Value
		{
			get
			{
				return number;
			}
		}

		/// <summary>
		/// Gets the unit of this angle.
		/// </summary>
		/// <value>
		/// The unit of this angle.
		/// </value>
		internal AngleUnit Unit
		{
			get
			{
				return unit;
			}
		}
		#endregion
	}
}
