using System;
using System.Globalization;
using System.Windows.Data;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Shows a length held in meters in the chosen length unit, and turns an entered value back
    /// into meters. Values that are not numbers pass through unchanged.
    /// </summary>
    [ValueConversion(typeof(double), typeof(double))]
    public class MetersAsChosenLengthUnit : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is double meters ? Units.Meters2ChosenLengthUnits(meters) : value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is double length ? Units.ChosenLengthUnits2Meters(length) : value;
        }
    }
}
