using System;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace NorvoDex.Core.Utils
{
    /// <summary>
    /// Provides extension methods and utility functions for working with <see cref="String"/>.
    /// </summary>
    /// <remarks>The <see cref="StringUtils"/> class includes methods for formatting values as
    /// culture-invariant strings. These utilities are designed to simplify common string operations and
    /// enhance code readability.</remarks>
    public static class StringUtils
    {
        /// <summary>
        /// Always uses a dot for decimals whatever the machine culture, with two places by default,
        /// so 3.14159 gives "3.14".
        /// </summary>
        public static string FormatDouble(double value, string format = "0.00") =>
            value.ToString(format, CultureInfo.InvariantCulture);
    }
}
