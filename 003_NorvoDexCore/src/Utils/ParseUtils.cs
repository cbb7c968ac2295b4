using System.Globalization;

namespace NorvoDex.Core.Utils
{
    /// <summary>
    /// Provides parsing helpers for primitive values.
    /// All methods are culture-stable (CultureInfo.InvariantCulture).
    /// </summary>
    public static class ParseUtils
    {
        /// <summary>
        /// Attempts to parse a string to a double using <see cref="CultureInfo.InvariantCulture"/>.
        /// </summary>
        /// <param name="value">String to parse (accepts NULL/empty string).</param>
        /// <param name="parsedValue">If successful, contains the parsed <see cref="double"/>; otherwise, 0.</param>
        /// <param name="style">
        /// A <see cref="NumberStyles"/> combination that defines permitted formats.<br/>
        /// • Default = <see cref="NumberStyles.Float"/> (allows leading/trailing spaces, sign, a decimal point, and both exponent symbols <c>e</c>/<c>E</c>).<br/>
        /// • Pass <see cref="NumberStyles.Float"/> | <see cref="NumberStyles.AllowThousands"/> to accept grouping comma separators.
        /// </param>
        /// <returns><c>true</c> on success.</returns>
        public static bool TryParseDoubleInvariant(
            this string value,
            out double parsedValue,
            NumberStyles style = NumberStyles.Float)
        {
            // Fails on null, empty text or a comma decimal such as "1,5", leaving parsedValue as
            // 0; the caller chooses the style.
            return double.TryParse(
                value,
                style,
                CultureInfo.InvariantCulture,
                out parsedValue);
        }

        /// <summary>
        /// Parses a string to a double using the invariant culture, returning a
        /// supplied default value if the parse fails.
        /// </summary>
        public static double ParseDoubleInvariantOrDefault(
            string value,
            double defaultValue = 0.0,
            NumberStyles style = NumberStyles.Float)
            => TryParseDoubleInvariant(value, out double parsedValue, style)
               ? parsedValue
               : defaultValue;

        /// <summary>
        /// Attempts to parse a string to an int using <see cref="CultureInfo.InvariantCulture"/>.
        /// </summary>
        public static bool TryParseIntInvariant(
            this string value,
            out int parsedValue,
            NumberStyles style = NumberStyles.Integer)
        {
            // With the default Integer style, decimals and values outside the int range fail
            // rather than being truncated.
            return int.TryParse(
                value,
                style,
                CultureInfo.InvariantCulture,
                out parsedValue);
        }

        /// <summary>
        /// Parses a string to an int using the invariant culture, returning a
        /// supplied default value if the parse fails.
        /// </summary>
        public static int ParseIntInvariantOrDefault(
            string value,
            int defaultValue = 0,
            NumberStyles style = NumberStyles.Integer)
            => TryParseIntInvariant(value, out int parsedValue, style)
               ? parsedValue
               : defaultValue;
    }
}
