/*
 * Shows a list of strings as one delimited string in a binding, and splits edited text back into a
 * list. The separator comes from the parameter and is ',' when none is given. At most
 * MAX_ITEMS_TO_JOIN items are joined, and splitting back always uses ','.
 */
using NGettext;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace CommonLib.HelperCode
{
    [ValueConversion(typeof(List<string>), typeof(string))]
    public class StringJoin : IValueConverter
    {
        public static StringJoin Converter { get; } = new StringJoin();
        public const int MAX_ITEMS_TO_JOIN = 1000;
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                return Convert((IEnumerable<string>)value, parameter);
            }
            catch (InvalidOperationException)
            {
                // An InvalidOperationException, such as one from a list modified while it is being
                // enumerated, leaves the target unchanged.
                return Binding.DoNothing;
            }
        }
        public string Convert(IEnumerable<string> list, object parameter)
        {
            var splitter = parameter as string;
            if (splitter == null)
            {
                splitter = ",";
            }
            if (list != null)
            {
                return String.Join(splitter, list.Take(MAX_ITEMS_TO_JOIN).ToArray());
            }
            // A null value arrives here as a null list and yields an empty string.
            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ConvertBack(ConverterHelpers.getString(value));
        }

        public List<string> ConvertBack(string value)
        {
            var items = new List<string>();
            if (value.Length > 0)
            {
                var parts = value.Split(new[] { ',' });
                for (int i = 0; i < parts.Length; i++)
                {
                    parts[i] = parts[i].Trim();
                    if (parts[i].Length > 0)
                    {
                        items.Add(parts[i]);
                    }
                }
            }
            // Blank entries are dropped, but a trailing comma adds one empty entry, so 'a, ,b,'
            // becomes a, b and "".
            if (value.EndsWith(","))
            {
                items.Add("");
            }
            return items;
        }
    }
}
