using System;
using System.Globalization;
using System.Windows.Data;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Converters that show a LengthTypes value as its unit.
    /// </summary>
    public static class LengthUnits
    {
        /// <summary>
        /// LengthTypes to its abbreviation ("m", "ft", ...).
        /// </summary>
        public static IValueConverter Short { get; } = new ShortConverter();

        private sealed class ShortConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                return value is LengthTypes lengthType ? Units.LengthUnitAbbreviation(lengthType) : string.Empty;
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }
    }
}
