namespace App.Svg
{
	/// <summary>
	/// Represents a CSS <i>segment length</i> structure.
	/// </summary>
	internal struct StyleLength
	{
		#region Fields

		/// <summary>
		/// The nested CSS <i>Length</i> structure.
		/// </summary>
		private Length length;
		#endregion

		#region Constructors and Destructors
		/// <summary>
		/// Initializes a new instance of the <see cref="StyleLength" /> struct from the specified value of type <i><see cref="float"/></i> with the default <see cref="Length.LengthUnit.Px"/> unit identifier.
		/// </summary>
		/// <param name="value">The value of this length structure.</param>
		internal StyleLength(float value)
		{
			// A bare number is stored as a pixel length.
			length = new Length(value);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="StyleLength" /> struct with the specified value and <i><see cref="Length.LengthUnit"/></i>.
		/// </summary>
		/// <param name="value">The value of this length structure.</param>
		/// <param name="valueType">The type of this length structure.</param>
		internal StyleLength(float value, Length.LengthUnit valueType)
		{
			// The unit is stored as given, including Unknown.
			length = new Length(value, valueType);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="StyleLength" /> struct from a string representation of a value.
		/// </summary>
		/// <param name="value">The string representation of the <i>&lt;segment-length&gt;</i>.</param>
		internal StyleLength(string value)
		{
			// Parsing follows Length: an unsupported unit throws NotSupportedException and an
			// unparsable number gives 0.
			length = new Length(value);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="StyleLength" /> struct with the specified value of type <i><see cref="StyleLength"/></i>
		/// and Boolean <i>convert</i> parameter, which, if true, converts the specified CSS <i><see cref="Length.LengthUnit"/></i> to its percentage value.
		/// </summary>
		/// <param name="length">A CSS <i><see cref="StyleLength" /></i> structure.</param>
		/// <param name="convertToPercentage">Specifies whether to convert the specified CSS <i><see cref="StyleLength" /></i> to <i>Percentage</i> type.</param>
		internal StyleLength(StyleLength length, bool convertToPercentage)
		{
			// Follows the Length rule: a non-percentage value is multiplied by 100 (0.5 becomes
			// 50%), an existing percentage is kept.
			this.length = new Length(length.Amount, convertToPercentage);
		}
		#endregion

		#region Public Properties

		/// <summary>
		/// Gets the nested CSS <i>Length</i> structure.
		/// </summary>
		/// <value>
		/// The nested CSS <i>Length</i> structure.
		/// </value>
		internal Length Amount
		{
			// This returns a copy of the nested struct, so changes to it do not reach this
			// instance.
			get
			{
				return length;
			}
		}
		#endregion
	}
}
