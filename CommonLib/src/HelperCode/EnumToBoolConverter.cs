using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Returns true when the bound enum equals the member named by the parameter string.
    /// </summary>
    public class EnumToBoolConverter : IValueConverter
    {
        public static EnumToBoolConverter Instance { get; } = new EnumToBoolConverter();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(parameter is string str))
                return DependencyProperty.UnsetValue;

            // Undefined values, such as unnamed flag combinations, give UnsetValue. A null value
            // throws.
            if (!Enum.IsDefined(value.GetType(), value))
                return DependencyProperty.UnsetValue;

            object paramvalue = Enum.Parse(value.GetType(), str);
            return paramvalue.Equals(value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(parameter is string str))
                return DependencyProperty.UnsetValue;
            // Only a check selects its parameter; an uncheck (a radio button losing the group) leaves
            // the value alone. The parameter name is parsed into targetType.
            if (!(value is bool isChecked && isChecked))
                return Binding.DoNothing;
            return Enum.Parse(targetType, str);
        }
    }
}
