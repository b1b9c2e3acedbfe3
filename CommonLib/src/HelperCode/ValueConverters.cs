/*
 * Two WPF display converters: one picks a brush colour from a value's text, and the other formats
 * a byte count with 1024-based unit letters. Each is reached through a shared static Instance, and
 * neither reverses its conversion.
 */
using System;
using System.Windows.Data;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media.Animation;
using System.Globalization;
using System.Windows.Media;




namespace CommonLib.HelperCode
{
    //HelpMe: https://stackoverflow.com/questions/1826584/binding-colour-gradient-to-progression
    [ValueConversion(typeof(System.Windows.Media.Color), typeof(SolidColorBrush))]
    public class JdFieldOperationColorBrushConverter : IValueConverter
    {

        public static JdFieldOperationColorBrushConverter Instance { get; } = new JdFieldOperationColorBrushConverter();



        //HelpMe: https://docs.microsoft.com/en-us/dotnet/framework/winforms/controls/how-to-code-value-conversions-for-the-data-binding
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Compares the value's text with each JdFieldOperationTypes member's name. A null
            // value or any other text falls through to gray.
            if(value?.ToString() == JdFieldOperationTypes.application.ToString())
            {
                return new SolidColorBrush(Colors.SkyBlue);
            }
            else if (value?.ToString() == JdFieldOperationTypes.harvest.ToString())
            {
                return new SolidColorBrush(Colors.SandyBrown);
            }
            else if (value?.ToString() == JdFieldOperationTypes.seeding.ToString())
            {
                return new SolidColorBrush(Colors.YellowGreen);

            }
            else if(value?.ToString() == JdFieldOperationTypes.tillage.ToString())
            {
                return new SolidColorBrush(Colors.SaddleBrown);
            }
            else
            {
                return new SolidColorBrush(Colors.Gray);
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return new SolidColorBrush(Colors.Gray);
        }
    }

    [ValueConversion(typeof(string), typeof(string))]
    public class BytesToHumanReadableStringConverter : IValueConverter
    {
        public static BytesToHumanReadableStringConverter Instance { get; } = new BytesToHumanReadableStringConverter();

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Any value whose text parses as a ulong is accepted, so both strings and integer
            // types work. Null, negative or non-numeric text gives "0 B".
            if (value != null && ulong.TryParse(value.ToString(), out ulong valueULong))
            {
                const ulong unit = 1024;
                if (valueULong < unit)
                {
                    return $"{valueULong}B";
                }
                // exp counts the whole steps of 1024 in the value and picks the letter at exp - 1.
                // For example, 1536 gives exp 1, then 1536 / 1024 = 1.5 and "1.5 KB"; the largest
                // ulong gives exp 6, "E".
                var exp = (int)(Math.Log(valueULong) / Math.Log(unit));
                return $"{valueULong / Math.Pow(unit, exp):##.##} {"KMGTPE"[exp - 1]}B";
            }

            return "0 B";
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }


}
