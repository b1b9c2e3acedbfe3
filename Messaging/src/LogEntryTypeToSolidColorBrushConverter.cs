/*
 * Turns a message severity into the brush a WPF binding uses to draw its text, for one-way display
 * only.
 */
namespace Messaging
{
    using System;
    using System.Globalization;
    using System.Windows.Data;
    using System.Windows.Media;

    [ValueConversion(typeof(MessageType), typeof(SolidColorBrush))]
    public class LogEntryTypeToSolidColorBrushConverter : IValueConverter
    {
        /// <summary>
        /// The value must be a boxed MessageType. Debug maps to gray, Warning to orange and Error
        /// to red, while Info and every other value, such as System or InfoDiagnostics, stay black.
        /// </summary>
        object IValueConverter.Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            SolidColorBrush result = new SolidColorBrush(Colors.Black);

            switch ((MessageType)value)
            {
                case MessageType.Debug:
                    result = new SolidColorBrush(Colors.Gray);
                    break;

                case MessageType.Info:
                    result = new SolidColorBrush(Colors.Black);
                    break;

                case MessageType.Warning:
                    result = new SolidColorBrush(Colors.Orange);
                    break;

                case MessageType.Error:
                    result = new SolidColorBrush(Colors.Red);
                    break;

                default:
                    break;
            }    

            return result;
        }

        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A brush cannot be mapped back to a severity, so a two-way binding on this converter
            // throws here.
            throw new NotSupportedException();
        }
    }
}
