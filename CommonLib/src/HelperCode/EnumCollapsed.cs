/*
 * Hides an element when a bound enum value equals any member named in a '|'-separated parameter
 * such as 'Draft|Archived'. It returns Collapsed on a match and Visible otherwise.
 */
using NGettext;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace CommonLib.HelperCode
{
    [Obsolete("Unsure what it's intended to do. Just use the VisibleIf converters instead")]
    [ValueConversion(typeof(object), typeof(Visibility))]
    public class EnumCollapsed : IValueConverter
    {
        public static EnumCollapsed Converter { get; } = new EnumCollapsed();
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(parameter is string str))
                return Visibility.Visible;

            // A non-string parameter, or a value that is not a defined member such as an
            // out-of-range number, leaves the element visible. The value must be a non-null enum
            // for this check to run.
            if (!Enum.IsDefined(value.GetType(), value))
                return Visibility.Visible;
            var values = str.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var item in values)
            {
                if (Enum.Parse(value.GetType(), item).Equals(value))
                    return Visibility.Collapsed;
            }

            return Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
