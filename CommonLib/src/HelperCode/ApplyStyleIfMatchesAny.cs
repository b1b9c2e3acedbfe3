/*
 * Picks a WPF resource, usually a Style, for a bound value by testing it against candidate values
 * carried in the converter parameter. A match gives the first resource key and no match gives the
 * optional second key. A fourth field can swap the two. Keys are looked up in the application's
 * resources, and converting back is not supported.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace CommonLib.HelperCode
{
    [ValueConversion(typeof(object), typeof(Style))]
    public class ApplyStyleIfMatchesAny : IValueConverter
    {
        public static ApplyStyleIfMatchesAny Converter { get; } = new ApplyStyleIfMatchesAny();
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var param = parameter as string;
            if (!(parameter is string))
            {
                throw new ArgumentException("Unknown parameter");
            }
            // The parameter has the form values|trueKey|falseKey|invert, with values separated by
            // ';'. For example, 'Open;Closed|Highlight' with value Closed returns resource
            // Highlight, and any other value returns null. A parameter without a '|' makes
            // parts[1] throw.
            var parts = param.Split('|');
            var checkValues = parts[0].Split(';');
            var ifTrueResource = parts[1];
            var ifFalseResource = parts.Length > 2 ? parts[2] : null;
            var invert = parts.Length > 3 ? bool.Parse(parts[3]) : false;
            if (string.IsNullOrWhiteSpace(ifFalseResource))
            {
                ifFalseResource = null;
            }
            foreach (var checkValueString in checkValues)
            {
                object checkValue;
                if (value is Enum enumValue)
                {
                    // For an enum, each entry is parsed as a member name. Other values are
                    // converted to the value's type with ChangeType before comparing.
                    checkValue = Enum.Parse(value.GetType(), checkValueString);
                }
                else
                {
                    checkValue = System.Convert.ChangeType(checkValueString, value != null ? value.GetType() : targetType);
                }
                if (value != null && value.Equals(checkValue))
                {
                    return System.Windows.Application.Current.FindResource(invert ? ifFalseResource : ifTrueResource);
                }
            }
            var resourceKey = invert ? ifTrueResource : ifFalseResource;
            return resourceKey == null ? null : Application.Current.FindResource(resourceKey);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
