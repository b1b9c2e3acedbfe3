/*
 * Turns loosely typed binding values and converter parameters into bool, string, double, int, enum
 * or DateTime for value converters. Each helper is stateless: it decides by runtime type first,
 * then falls back to parsing the value's text. They differ in what they return for null,
 * DependencyProperty.UnsetValue and unparsable text, so pick the one whose edge cases fit the
 * binding.
 */
using Microsoft.ApplicationInsights.DataContracts;
using System;
using System.Collections;
using System.Globalization;
using System.Windows;

namespace CommonLib.HelperCode
{
    public static class ConverterHelpers
    {
        /// <summary>
        /// Accepts 'true' or 'false' in any case, or a boxed bool. Anything else, null included,
        /// throws, so despite the nullable return type it never returns null.
        /// </summary>
        public static bool? getBool(object value)
        {
            if (value is string strValue)
            {
                if (strValue.Equals("true", StringComparison.InvariantCultureIgnoreCase) || strValue.Equals("false", StringComparison.InvariantCultureIgnoreCase))
                {
                    return Convert.ToBoolean(value);
                }
            }
            if (value?.GetType() != typeof(Boolean))
            {
                throw new InvalidOperationException("The value must be a boolean");
            }
            return Convert.ToBoolean(value);
        }
        /// <summary>
        /// Returns null for anything that is not a sequence; a string counts as a sequence of
        /// characters.
        /// </summary>
        public static IEnumerable getEnumerable(object value)
        {
            return value as IEnumerable;
        }


        public static string getString(object value)
        {
            return Convert.ToString(value);
        }

        public static string getStringUpperCase(object value)
        {
            // Convert.ToString turns null into an empty string, so null gives "" here instead of
            // an exception.
            return Convert.ToString(value).ToUpperInvariant();
        }

        public static double? getDouble(object value, CultureInfo culture = null)
        {
            // UnsetValue (no value yet) gives null, while an actual null gives 0, so callers can
            // tell the two apart.
            if(value == DependencyProperty.UnsetValue)
            {
                return null;
            }
            if(value == null)
            {
                return 0;
            }
            if (value is double _d)
            {
                return _d;
            }
            if (value is int _i)
            {
                return _i;
            }
            if (value is uint _ui)
            {
                return _ui;
            }
            if (value is long _l)
            {
                return _l;
            }
            if (value is short _s)
            {
                return _s;
            }
            if (value is byte _b)
            {
                return _b;
            }
            if (value is ushort _us)
            {
                return _us;
            }

            if(value is string strValue && !string.IsNullOrWhiteSpace(strValue))
            {
                if (string.Equals(strValue, "minvalue", StringComparison.InvariantCultureIgnoreCase) ||
                    string.Equals(strValue, "double.minvalue", StringComparison.InvariantCultureIgnoreCase))
                {
                    return double.MinValue;
                }
                if (string.Equals(strValue, "maxvalue", StringComparison.InvariantCultureIgnoreCase) ||
                    string.Equals(strValue, "double.maxvalue", StringComparison.InvariantCultureIgnoreCase))
                {
                    return double.MaxValue;
                }
            }

            try
            {
                // NumberStyles.Any allows thousands separators, currency symbols and exponents, so
                // with an en-US culture '$1,234.5' parses as 1234.5. A null culture means the
                // current culture, and unparsable text returns null.
                if (Double.TryParse(value?.ToString(), NumberStyles.Any, culture, out var doubleValue))
                {
                    return doubleValue;
                }
            }
            catch (Exception e)
            {
                Telemetry.TrackException(e);
                Telemetry.TrackTrace(value?.ToString(), SeverityLevel.Information);
                return null;
            }
            return null;
        }

        public static int? getInt(object value)
        {
            if (value != DependencyProperty.UnsetValue && value != null)
            {
                if (!(value is string _s) || !string.IsNullOrWhiteSpace(_s))
                {
                    // Parsing goes through double so that '2.7' is accepted. Convert.ToInt32
                    // rounds half to even, so '2.5' becomes 2 and '3.5' becomes 4. Non-numeric
                    // text throws FormatException.
                    return Convert.ToInt32(double.Parse(value.ToString()));
                }
            }

            return null;
        }

        internal static object SetReturnType(object result, Type targetType)
        {
            if (targetType == typeof(string))
            {
                return result.ToString();
            }
            else if (targetType == typeof(double))
            {
                return getDouble(result);
            }
            // Only string and double targets are handled; any other target type throws.
            throw new NotImplementedException();
        }

        public static Enum getEnum(object value)
        {
            if (!(value is Enum))
            {
                throw new InvalidOperationException("The value must be an enum");
            }
            // Rebuilds the value from its own name. An undefined value prints as a number, which
            // Enum.Parse also accepts.
            return (Enum)Enum.Parse(value.GetType(), value.ToString());
        }

        internal static DateTime getDateTime(object parameter, CultureInfo culture = null)
        {
            if (parameter is DateTime _dt)
            {
                return _dt;
            }
            // Only the exact lower-case text 'today' is special; it gives midnight of the current
            // local date.
            if (parameter is string strValue && strValue == "today")
            {
                return DateTime.Now.Date;
            }
            return DateTime.Parse(parameter.ToString(), culture);
        }
    }
}
