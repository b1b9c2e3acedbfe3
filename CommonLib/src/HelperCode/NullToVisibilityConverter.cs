using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Visible when the value is not null, collapsed when it is; the parameter "Inverted" turns
    /// this around.
    /// </summary>
    [ValueConversion(typeof(object), typeof(Visibility))]
    public class NullToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool visible = value != null;
            if ("Inverted".Equals(parameter as string, StringComparison.OrdinalIgnoreCase))
                visible = !visible;
            return visible ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
