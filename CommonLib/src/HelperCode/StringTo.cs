/*
 * Changes the letter case of a bound string using one of four modes fixed at construction: lower,
 * upper, title or sentence. A shared instance is exposed for each mode, and the protected
 * constructor lets subclasses add their own. ConvertLogic holds the mapping so it can be called
 * without an instance. The result depends only on the mode and the value, and null passes through
 * as null.
 */
using NGettext;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace CommonLib.HelperCode
{
    [ValueConversion(typeof(string), typeof(string))]
    public class StringTo : IValueConverter
    {
        public enum Mode
        {
            Lower,
            Upper,
            Title,
            Sentence
        }

        public static StringTo Lower { get; } = new StringTo(Mode.Lower);
        public static StringTo Upper { get; } = new StringTo(Mode.Upper);
        public static StringTo Title { get; } = new StringTo(Mode.Title);
        public static StringTo Sentence { get; } = new StringTo(Mode.Sentence);


        protected readonly Mode _mode;
        protected StringTo(Mode mode)
        {
            _mode = mode;
        }

        public virtual object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ConvertLogic(_mode, value, parameter);
        }
        public string Convert(object value, object parameter)
        {
            return ConvertLogic(_mode, value, parameter);
        }
        public static string ConvertLogic(Mode mode, object value, object parameter)
        {
            switch(mode)
            {
                case Mode.Lower:
                    // ToLower and ToUpper without arguments follow the current culture.
                    return value?.ToString()?.ToLower();
                case Mode.Upper:
                    return value?.ToString()?.ToUpper();
                case Mode.Title:
                    return value?.ToString()?.ToTitleCase();
                case Mode.Sentence:
                    return value?.ToString()?.ToSentence();
                default:
                    throw new NotImplementedException();
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Converting back does not restore the original text. Lower and upper case come back
            // in title case, title case comes back in sentence case, and sentence case comes back
            // in title case.
            switch(_mode)
            {
                case Mode.Lower:
                case Mode.Upper:
                    return value?.ToString().ToTitleCase();
                case Mode.Title:
                    return value?.ToString().ToSentence();
                case Mode.Sentence:
                    return value?.ToString().ToTitleCase();
                default:
                    return DependencyProperty.UnsetValue;
            }
        }
    }
}
