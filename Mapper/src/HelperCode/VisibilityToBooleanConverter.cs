/*
 * Converts a WPF Visibility into a bool for data binding and back. Only Visible counts as true,
 * and the way back gives Hidden rather than Collapsed for false.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Mapper.HelperCode
{
    public class VisibilityToBooleanConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value skips the switch and yields false.
            bool isVisible = false;

            if (value != null)
            {
                // Any value that is not a boxed Visibility throws InvalidCastException here.
                Visibility myVisibility = (Visibility)value;
                switch (myVisibility)
                {
                    case Visibility.Visible:
                        isVisible = true;
                        break;
                    case Visibility.Hidden:
                        break;
                    case Visibility.Collapsed:
                        break;
                    default:
                        break;
                }
            }
            return isVisible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null)
            {
                // Unboxing a non-bool value throws InvalidCastException.
                if ((bool)value)
                {
                    return Visibility.Visible;
                }
                return Visibility.Hidden;
            }
            // A null value maps to Visible.
            return Visibility.Visible;
        }

        #endregion
    }
}
