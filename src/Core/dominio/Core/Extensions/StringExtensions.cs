using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace br.ixvanor.produto.core.dominio.Core.Extensions
{
    public static class StringExtensions
    {
        public static bool IsNotEmpty(this string value)
        {
            return !string.IsNullOrEmpty(value);
        }

        /// <summary>
        /// Trim that leaves null as null.
        /// </summary>
        public static string SafeTrim(this string value)
        {
            return value?.Trim();
        }

        /// <summary>
        /// True when the pattern occurs anywhere in the value; false for null.
        /// </summary>
        public static bool Match(this string value, string pattern, RegexOptions options)
        {
            return value != null && Regex.IsMatch(value, pattern, options);
        }

        public static string OrDefault(this string value, string defaultValue)
        {
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }

        /// <summary>
        /// The date written in the given format, or null when the value does not hold one.
        /// </summary>
        public static DateTime? ToDateTime(this string value, string format)
        {
            DateTime date;
            return DateTime.TryParseExact(value?.Trim(), format, CultureInfo.InvariantCulture, DateTimeStyles.None, out date) ? date : (DateTime?)null;
        }
    }
}
