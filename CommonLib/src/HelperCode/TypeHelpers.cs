/*
 * Checks whether arbitrary values are numeric or parse to a usable double. IsNumeric accepts
 * common boxed numeric types directly and otherwise tries to parse their text in the current
 * culture. IsValidDouble parses in either the current or the invariant culture and rejects
 * infinities, NaN and the two extreme double values.
 */
using System;
using System.Globalization;

namespace CommonLib.HelperCode
{
    public static class TypeHelpers
    {
        public static bool IsNumeric(object obj)
        {
            // Types not listed below, such as byte or uint, still pass through TryParse on their
            // text, so (byte)5 gives true.
            if (obj is null || obj is DateTime || obj is bool)
                return false;

            if (obj is short || obj is int || obj is long || obj is decimal || obj is float || obj is double)
                return true;

            // Not type safe for some types, but will allow for at least thousands, decimal points, etc.
            return double.TryParse(obj.ToString(), out var _);
        }

        /// <summary>
        /// Counts digits, dots and spaces and rejects any other character. "1 2.3" passes, while
        /// "1..2" and "-1" fail. A null string throws when ToCharArray is called.
        /// </summary>
        public static bool IsNumber_DoNotUse(string numberString)
        {
            char[] chars = numberString.ToCharArray();
            int numberCounter = 0;
            int decimalCounter = 0;
            int spaceCounter = 0;

            foreach (char c in chars)
            {
                if (c >= '0' && c <= '9')
                {
                    numberCounter++;
                }
                else if (c == '.')
                {
                    decimalCounter++;
                }
                else if (c == ' ')
                {
                    spaceCounter++;
                }
                else
                {
                    return false;
                }
            }

            return (numberCounter > 0 && decimalCounter < 2);
        }

        public static bool IsValidDouble(this object obj, bool invariantCulture = false)
        {
            return IsValidDouble(obj, out var _, invariantCulture);
        }

        /// <summary>
        /// Result stays NaN unless parsing succeeds. NumberStyles.Any allows thousands separators
        /// and parentheses, so "(1,000)" parses as -1000 under the invariant culture.
        /// </summary>
        public static bool IsValidDouble(object obj, out double result, bool invariantCulture)
        {
            result = double.NaN;

            if (obj is null)
                return false;

            if (invariantCulture)
            {
                if (double.TryParse(obj.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
                {
                    result = parsed;
                    // Even a finite parse is rejected at exactly double.MaxValue or
                    // double.MinValue.
                    return (!double.IsInfinity(parsed) && !double.IsNaN(parsed) && parsed != double.MaxValue && parsed != double.MinValue);
                }
            }
            else
            {
                if (double.TryParse(obj.ToString(), out var parsed))
                {
                    result = parsed;
                    return (!double.IsInfinity(parsed) && !double.IsNaN(parsed) && parsed != double.MaxValue && parsed != double.MinValue);
                }
            }
            return false;
        }
    }
}
