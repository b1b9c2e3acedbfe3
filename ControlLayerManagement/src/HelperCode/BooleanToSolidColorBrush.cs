/*
 * Turns a bool binding value into a brush: true gives green and false red, unless the converter
 * parameter holds two comma-separated colour strings, such as "Blue,Gray", which BrushConverter
 * parses into the true and false brushes. A parameter without a comma keeps the defaults, and any
 * text after a second comma is ignored.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using System.Windows.Media;

namespace ControlLayerManagement.HelperCode
{
    [ValueConversion(typeof(bool), typeof(SolidColorBrush))]
    public class BooleanToSolidColorBrush : IValueConverter
    {
        /// <summary>
        /// A shared instance that bindings can reference without declaring their own converter.
        /// </summary>
        public static BooleanToSolidColorBrush Converter { get; } = new BooleanToSolidColorBrush();

        object IValueConverter.Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var trueBrush = new SolidColorBrush(Colors.Green);
            var falseBrush = new SolidColorBrush(Colors.Red);
            if (parameter != null && parameter.ToString().Length > 0)
                if (parameter.ToString().Contains(','))
                {
                    var brushes = parameter.ToString().Split(',');
                    trueBrush = (SolidColorBrush) new BrushConverter().ConvertFrom(brushes[0]);
                    falseBrush = (SolidColorBrush) new BrushConverter().ConvertFrom(brushes[1]);
                }

            // The parameter has already been parsed by this point, and anything that is not a
            // bool, including null, gets a transparent brush.
            if (value == null || !(value is bool))
                return new SolidColorBrush(Colors.Transparent);

            if ((bool) value)
                return trueBrush;

            return falseBrush;
        }

        /// <summary>
        /// The conversion is one-way; binding back to the source throws.
        /// </summary>
        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
