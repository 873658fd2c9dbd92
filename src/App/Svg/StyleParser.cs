namespace App.Svg
{
	using System;
	using System.Drawing;
	using System.Drawing.Drawing2D;
	using System.Globalization;
	using System.Text.RegularExpressions;

	/// <summary>
	/// Parses the values of SVG presentation attributes and style properties.
	/// </summary>
	internal static class StyleParser
	{
		#region Enums
		/// <summary>
		/// Where a declaration comes from; a later declaration replaces a held one of the same or a
		/// lower precedence.
		/// </summary>
		internal enum Precedence
		{
			/// <summary>
			/// The initial value.
			/// </summary>
			Default,
			/// <summary>
			/// A declaration of an ancestor.
			/// </summary>
			Inherited,
			/// <summary>
			/// A presentation attribute of the element itself.
			/// </summary>
			Attribute,
			/// <summary>
			/// A property in the element's own <i>style</i> attribute.
			/// </summary>
			Style,
		}
		#endregion

		#region Fields

		/// <summary>
		/// A number followed by an optional unit.
		/// </summary>
		private static readonly Regex numberUnit = new Regex(@"^\s*([-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?)\s*([a-zA-Z%]*)\s*$");

		/// <summary>
		/// The functional notation rgb(r, g, b).
		/// </summary>
		private static readonly Regex rgbFunction = new Regex(@"^rgb\(\s*([^,\s]+)\s*,\s*([^,\s]+)\s*,\s*([^,\s)]+)\s*\)$");

		/// <summary>
		/// Commas and white space between the numbers of a list.
		/// </summary>
		private static readonly char[] listSeparators = new[] { ',', ' ', '\t', '\r', '\n' };
		#endregion

		#region Public Methods

		/// <summary>
		/// Splits a value into its number and its unit: "12.5px" gives {"12.5", "px"}, "3" gives {"3"}.
		/// </summary>
		/// <param name="value">The value to split.</param>
		internal static string[] SplitValue(string value)
		{
			Match match = numberUnit.Match(value);

			if (!match.Success)
				return new[] { value };

			if (match.Groups[2].Length == 0)
				return new[] { match.Groups[1].Value };

			return new[] { match.Groups[1].Value, match.Groups[2].Value };
		}

		/// <summary>
		/// Parses a colour: #rgb, #rrggbb, rgb(r, g, b) with numbers or percentages, or a CSS colour name.
		/// </summary>
		/// <param name="value">The colour value.</param>
		/// <returns>The colour, or null for none, transparent and what cannot be read.</returns>
		internal static Color? ParseColor(string value)
		{
			if (string.IsNullOrEmpty(value))
				return null;

			string color = value.Trim().ToLowerInvariant();

			if (color.StartsWith("#"))
			{
				string hex = color.Substring(1);
				if (hex.Length == 3)
					hex = new string(new[] { hex[0], hex[0], hex[1], hex[1], hex[2], hex[2] });

				int rgb;
				if (hex.Length == 6 && int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rgb))
					return Color.FromArgb(255, (rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255);

				return null;
			}

			Match match = rgbFunction.Match(color);
			if (match.Success)
				return Color.FromArgb(ParseChannel(match.Groups[1].Value),
					ParseChannel(match.Groups[2].Value), ParseChannel(match.Groups[3].Value));

			if (color == "none" || color == "transparent")
				return null;

			Color named = Color.FromName(color);
			if (named.IsKnownColor && !named.IsSystemColor)
				return Color.FromArgb(named.ToArgb());

			return null;
		}

		/// <summary>
		/// Computes an alpha value from a list of opacities.
		/// </summary>
		/// <param name="values">The opacities, each held to the range 0 to 1.</param>
		/// <returns>The product of the opacities times 255.</returns>
		internal static float ComputeAlpha(string[] values)
		{
			float alpha = 255;

			foreach (string value in values)
				alpha *= Math.Max(0, Math.Min(1, ParseFloat(value)));

			return alpha;
		}

		/// <summary>
		/// Parses a number in the invariant culture; what cannot be read gives 0.
		/// </summary>
		/// <param name="value">The number.</param>
		internal static float ParseFloat(string value)
		{
			float result;
			float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
			return result;
		}

		/// <summary>
		/// Parses a <i>stroke-linejoin</i> value: miter, round or bevel.
		/// </summary>
		/// <param name="value">The <i>stroke-linejoin</i> value.</param>
		internal static LineJoin ParseLineJoin(string value)
		{
			switch (value)
			{
				case "round":
					return LineJoin.Round;
				case "bevel":
					return LineJoin.Bevel;
				default:
					return LineJoin.Miter;
			}
		}

		/// <summary>
		/// Parses a <i>stroke-linecap</i> value: butt, round or square.
		/// </summary>
		/// <param name="value">The <i>stroke-linecap</i> value.</param>
		internal static LineCap ParseLineCap(string value)
		{
			switch (value)
			{
				case "round":
					return LineCap.Round;
				case "square":
					return LineCap.Square;
				default:
					return LineCap.Flat;
			}
		}

		/// <summary>
		/// Parses a <i>stroke-dasharray</i> value: numbers split by commas and/or spaces; an odd
		/// count is repeated to make it even.
		/// </summary>
		/// <param name="value">The <i>stroke-dasharray</i> value.</param>
		internal static float[] ParseDashPattern(string value)
		{
			string[] items = value.Split(listSeparators, StringSplitOptions.RemoveEmptyEntries);
			float[] pattern = new float[items.Length % 2 == 0 ? items.Length : items.Length * 2];

			for (int i = 0; i < pattern.Length; i++)
				pattern[i] = ParseFloat(items[i % items.Length]);

			return pattern;
		}

		/// <summary>
		/// Parses a <i>font-style</i> value: normal, italic or oblique.
		/// </summary>
		/// <param name="value">The <i>font-style</i> value.</param>
		internal static FontStyle ParseFontStyle(string value)
		{
			return (value == "italic" || value == "oblique") ? FontStyle.Italic : FontStyle.Regular;
		}
		#endregion

		#region Private Methods

		/// <summary>
		/// Parses one channel of rgb(): a number from 0 to 255 or a percentage.
		/// </summary>
		/// <param name="value">The channel value.</param>
		private static int ParseChannel(string value)
		{
			float channel = value.EndsWith("%") ?
				ParseFloat(value.TrimEnd('%')) * 2.55f : ParseFloat(value);

			return (int)Math.Round(Math.Max(0, Math.Min(255, channel)));
		}
		#endregion
	}
}
