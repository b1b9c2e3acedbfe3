/*
 * Turns a bound value and an optional converter parameter into a boolean for WPF bindings, using
 * whichever test a Mode selects. Each TrueIf instance holds one fixed Mode. Both Convert overloads
 * hand that mode, the value and the parameter to the static ConvertLogic, where every test lives.
 * Negated and multi-value modes call ConvertLogic again with a simpler mode and combine or flip
 * its result. ConvertBack reverses only the boolean and enum-equality modes. HiddenIf wraps a
 * TrueIf preset and maps its true result to Visibility.Hidden.
 */
using System;
using System.Collections;
using System.Linq;

using System.Text;
using System.Windows.Data;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;

namespace CommonLib.HelperCode
{


    [ValueConversion(typeof(object), typeof(bool))]
    public class TrueIf : IValueConverter
    {
        /// <summary>
        /// Selects the test ConvertLogic runs. BooleanIsFalse is pinned to 0, so a default Mode
        /// means that test. Every named value has a case in ConvertLogic, so only a value cast from
        /// an out-of-range number reaches its throwing default.
        /// </summary>
        public enum Mode
        {
            BooleanIsFalse = 0,
            BooleanIsTrue,
            GreaterThan,
            LesserThan,
            IsNotNaNAndNotZero,
            IsNotNaN,
            IsNaN,
            IsInfinity,
            IsNotInfinity,
            EqualOrGreaterThan,
            EqualOrLesserThan,
            NotEquals,
            NotEqualsAll,
            HideIfFalse,
            EqualTo,
            IsNull,
            IsNotNull,
            EnumerableIsNotNullOrEmpty,
            EnumerableIsNullOrEmpty,
            StringIsNullOrEmpty,
            StringStartsWith,
            StringEndsWith,
            EnumIs,
            EnumIsNot,
            EnumContains,
            StringIsNotNullOrWhiteSpace,
            StringIsNotNullOrEmpty,
            Contains,
            ContainsAny,
            IsType,
        }

        /// <summary>
        /// These are shared preset instances, one per mode except HideIfFalse. A converter holds no
        /// state beyond its readonly mode, so one instance can serve every binding that names it.
        /// </summary>
        public static TrueIf IsFalse { get; } = new TrueIf(Mode.BooleanIsFalse);
        public static TrueIf IsTrue { get; } = new TrueIf(Mode.BooleanIsTrue);
        public static TrueIf EqualTo { get; } = new TrueIf(Mode.EqualTo);
        public static TrueIf NotEqualTo { get; } = new TrueIf(Mode.NotEquals);
        public static TrueIf NotEqualToAll { get; } = new TrueIf(Mode.NotEqualsAll);
        public static TrueIf Null { get; } = new TrueIf(Mode.IsNull);
        public static TrueIf NotNull { get; } = new TrueIf(Mode.IsNotNull);
        public static TrueIf EnumerableIsNotNullOrEmpty { get; } = new TrueIf(Mode.EnumerableIsNotNullOrEmpty);
        public static TrueIf EnumerableIsNullOrEmpty { get; } = new TrueIf(Mode.EnumerableIsNullOrEmpty);

        public static TrueIf StringIsNotNullOrEmpty { get; } = new TrueIf(Mode.StringIsNotNullOrEmpty);
        public static TrueIf StringIsNotNullOrWhiteSpace { get; } = new TrueIf(Mode.StringIsNotNullOrWhiteSpace);
        public static TrueIf StringIsNullOrEmpty { get; } = new TrueIf(Mode.StringIsNullOrEmpty);
        public static TrueIf StringStartsWith { get; } = new TrueIf(Mode.StringStartsWith);
        public static TrueIf StringEndsWith { get; } = new TrueIf(Mode.StringEndsWith);

        public static TrueIf Contains { get; } = new TrueIf(Mode.Contains);
        public static TrueIf ContainsAny { get; } = new TrueIf(Mode.ContainsAny);



        public static TrueIf GreaterThan { get; } = new TrueIf(Mode.GreaterThan);
        public static TrueIf EqualOrGreaterThan { get; } = new TrueIf(Mode.EqualOrGreaterThan);
        public static TrueIf LesserThan { get; } = new TrueIf(Mode.LesserThan);
        public static TrueIf EqualOrLesserThan { get; } = new TrueIf(Mode.EqualOrLesserThan);
        public static TrueIf NumberIsNotNaNAndNotZero { get; } = new TrueIf(Mode.IsNotNaNAndNotZero);
        public static TrueIf NumberIsNotIsNaN { get; } = new TrueIf(Mode.IsNotNaN);

        public static TrueIf NumberIsNaN { get; } = new TrueIf(Mode.IsNaN);
        public static TrueIf NumberIsInfinity { get; } = new TrueIf(Mode.IsInfinity);
        public static TrueIf NumberIsNotInfinity { get; } = new TrueIf(Mode.IsNotInfinity);




        public static TrueIf EnumIs { get; } = new TrueIf(Mode.EnumIs);
        public static TrueIf EnumIsNot { get; } = new TrueIf(Mode.EnumIsNot);
        public static TrueIf EnumContains { get; } = new TrueIf(Mode.EnumContains);

        public static TrueIf IsType { get; } = new TrueIf(Mode.IsType);

        /// <summary>
        /// Set once at construction; Convert and ConvertBack act only on this mode.
        /// </summary>
        internal readonly Mode _mode;

        /// <summary>
        /// Internal, so code outside this assembly gets converters only through the static presets.
        /// </summary>
        internal TrueIf(Mode mode)
        {
            _mode = mode;
        }

        /// <summary>
        /// IValueConverter entry point; it returns the boolean boxed and ignores targetType and
        /// culture.
        /// </summary>
        public virtual object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ConvertLogic(_mode, value, parameter);
        }

        /// <summary>
        /// Typed overload without the WPF-only arguments, which HiddenIf calls to reuse the test.
        /// </summary>
        public bool Convert(object value, object parameter)
        {
            return ConvertLogic(_mode, value, parameter);
        }

        /// <summary>
        /// Runs the test for mode on value, with parameter as the operand. It is static, so callers
        /// can test without a converter instance, and recursive, since negated and list modes call
        /// it again with a simpler mode.
        /// </summary>
        public static bool ConvertLogic(Mode mode, object value, object parameter)
        {
            switch (mode)
            {
                case Mode.BooleanIsTrue:
                case Mode.HideIfFalse:
                    // A non-bool value with a bool parameter tests the parameter instead, so a
                    // parameter of true makes the result true whatever the bound value is.
                    if (!(value is bool) && parameter is bool)
                        value = parameter;
                    if (value == null)
                        return false;

                    // Comparing the nullable result with == true keeps a value getBool cannot read
                    // (null) from counting as true.
                    return ConverterHelpers.getBool(value) == true;

                case Mode.BooleanIsFalse:
                    if (!(value is bool) && parameter is bool)
                        value = parameter;
                    if (value == null)
                        return false;
                    // Likewise == false means an unreadable value gives false here rather than
                    // matching.
                    return ConverterHelpers.getBool(value) == false;

                case Mode.EnumerableIsNullOrEmpty:
                    {
                        // A null enumerable counts as empty. Only the first MoveNext is needed, so
                        // an empty list gives true and a list of any length above zero gives
                        // false.
                        var enumerable = ConverterHelpers.getEnumerable(value);
                        if (enumerable == null)
                            return true;
                        return enumerable.GetEnumerator().MoveNext() == false;
                    }
                case Mode.EnumerableIsNotNullOrEmpty:
                    return ConvertLogic(Mode.EnumerableIsNullOrEmpty, value, parameter) == false;

                case Mode.IsNull:
                    return value == null;
                case Mode.IsNotNull:
                    return value != null;
                case Mode.EqualTo:
                    {
                        // A null value equals a null parameter or any parameter whose text is
                        // "null" in any letter case, so XAML can pass the word null as a string.
                        if (value == null)
                            return parameter == null || "null".Equals(parameter.ToString(), StringComparison.InvariantCultureIgnoreCase);

                        // Strings compare ignoring case under the invariant culture, so "abc"
                        // matches a parameter of "ABC".
                        if (value is string valueString)
                            return valueString.Equals(ConverterHelpers.getStringUpperCase(parameter), StringComparison.InvariantCultureIgnoreCase);

                        // Bools, doubles, ints and uints compare against the parameter as read by
                        // the matching ConverterHelpers getter.
                        if (value is bool valueBool)
                            return valueBool == ConverterHelpers.getBool(parameter);

                        if (value is double valueDouble)
                            return valueDouble == ConverterHelpers.getDouble(parameter);

                        if (value is int valueInt)
                            return valueInt == ConverterHelpers.getInt(parameter);

                        if (value is uint valueUint)
                            return valueUint == ConverterHelpers.getInt(parameter);

                        if (value is Enum valueEnum)
                        {
                            // The parameter must pass Enum.IsDefined for the value's enum type, or
                            // have the text "0"; otherwise this throws. It is then parsed from its
                            // text, so a member name or "0" yields the enum to compare.
                            if (!Enum.IsDefined(valueEnum.GetType(), parameter) && parameter.ToString() != "0")
                                throw new InvalidOperationException("The parameter us an invalid type. parameter:" + parameter?.ToString() + " expected to be an enum in :" + valueEnum.GetType().ToString());

                            var enumParameter = (Enum)Enum.Parse(valueEnum.GetType(), parameter.ToString());
                            return valueEnum.Equals(enumParameter);
                        }



                        // Any other type falls back to Equals, so the parameter must already be of
                        // a matching type; a boxed long 5 against the string "5" gives false.
                        return value.Equals(parameter);
                    }
                case Mode.NotEquals:
                    return ConvertLogic(Mode.EqualTo, value, parameter) == false;
                case Mode.NotEqualsAll:
                    // The parameter text is split on '|' and each piece is tested with EqualTo,
                    // with empty pieces kept; any match gives false. For example, value "b" gives
                    // false with "a|b" and true with "a|c".
                    var parameters = parameter.ToString().Split('|');
                    for (int i = 0; i < parameters.Length; i++)
                    {
                        if (ConvertLogic(Mode.EqualTo, value, parameters[i]))
                            return false;
                    }
                    return true;

                case Mode.StringIsNullOrEmpty:
                    // These three tests read the value as text through getStringUpperCase before
                    // checking it.
                    return string.IsNullOrEmpty(ConverterHelpers.getStringUpperCase(value));
                case Mode.StringIsNotNullOrEmpty:
                    return !string.IsNullOrEmpty(ConverterHelpers.getStringUpperCase(value));
                case Mode.StringIsNotNullOrWhiteSpace:
                    return !string.IsNullOrWhiteSpace(ConverterHelpers.getStringUpperCase(value));

                case Mode.StringStartsWith:
                    // A value with no text gives false through the ?. chain and the == true
                    // comparison.
                    return ConverterHelpers.getStringUpperCase(value)?.StartsWith(ConverterHelpers.getStringUpperCase(parameter)) == true;
                case Mode.StringEndsWith:
                    // Both sides are upper-cased with the invariant culture before comparing, so
                    // the suffix test ignores case.
                    return ConverterHelpers.getStringUpperCase(value)?.ToUpperInvariant().EndsWith(ConverterHelpers.getStringUpperCase(parameter)?.ToUpperInvariant()) == true;

                case Mode.GreaterThan:
                    // Enum values parse the parameter text into the same enum type and compare by
                    // underlying value; a member with value 2 against a parameter naming a member
                    // with value 1 gives true.
                    if (value is System.Enum enumValue)
                    {
                        var enumParameter = (Enum)Enum.Parse(enumValue.GetType(), parameter.ToString());
                        return enumValue.CompareTo(enumParameter) > 0;
                    }

                    // DateTime values compare against the parameter as read by getDateTime. Only
                    // GreaterThan has this branch, so the other ordering modes send a DateTime
                    // through getDouble.
                    if (value is DateTime dtivalue)
                    {
                        DateTime dtiParam = ConverterHelpers.getDateTime(parameter);
                        return dtivalue > dtiParam;
                    }

                    {
                        // Everything else compares as nullable doubles, and the lifted comparison
                        // gives false if either side reads as null.
                        var value1 = ConverterHelpers.getDouble(value);
                        var value2 = ConverterHelpers.getDouble(parameter);
                        return value1 > value2;
                    }

                case Mode.EqualOrGreaterThan:
                    if (value is Enum enumValue2)
                    {
                        var enumParameter = (Enum)Enum.Parse(enumValue2.GetType(), parameter.ToString());
                        return enumValue2.CompareTo(enumParameter) >= 0;

                    }

                    {
                        var value1 = ConverterHelpers.getDouble(value);
                        var value2 = ConverterHelpers.getDouble(parameter);
                        return value1 >= value2;
                    }

                case Mode.LesserThan:
                    if (value is Enum enumValue3)
                    {
                        var enumParameter = (Enum)Enum.Parse(enumValue3.GetType(), parameter.ToString());
                        return enumValue3.CompareTo(enumParameter) < 0;
                    }

                    {
                        var value1 = ConverterHelpers.getDouble(value);
                        var value2 = ConverterHelpers.getDouble(parameter);
                        return value1 < value2;
                    }

                case Mode.EqualOrLesserThan:
                    if (value is Enum enumValue4)
                    {
                        var enumParameter = (Enum)Enum.Parse(enumValue4.GetType(), parameter.ToString());
                        return enumValue4.CompareTo(enumParameter) <= 0;
                    }

                    {
                        var value1 = ConverterHelpers.getDouble(value);
                        var value2 = ConverterHelpers.getDouble(parameter);
                        return value1 <= value2;
                    }
                case Mode.IsInfinity:
                    {
                        var dValue = ConverterHelpers.getDouble(value);
                        // A value getDouble cannot read gives false, so IsNotInfinity is true for
                        // it.
                        return dValue.HasValue && double.IsInfinity(dValue.Value);
                    }
                case Mode.IsNotInfinity:
                    return ConvertLogic(Mode.IsInfinity, value, parameter) == false;
                case Mode.IsNaN:
                    {
                        var dValue = ConverterHelpers.getDouble(value);
                        // As with infinity, an unreadable value is not NaN, so IsNotNaN is true
                        // for it.
                        return dValue.HasValue && double.IsNaN(dValue.Value);
                    }
                case Mode.IsNotNaN:
                    return ConvertLogic(Mode.IsNaN, value, parameter) == false;
                case Mode.IsNotNaNAndNotZero:
                    {
                        var dValue = ConverterHelpers.getDouble(value);
                        // For example, 0.0 gives false, NaN gives false and 2.5 gives true.
                        return dValue.HasValue && !double.IsNaN(dValue.Value) && dValue != 0;
                    }
                case Mode.EnumIs:
                    // A '|' in a string parameter turns EnumIs into a match against any listed
                    // piece, with empty pieces dropped, so "Red|Blue" is true for either. Without
                    // a '|' it is plain EqualTo, so non-enum values work too.
                    if (parameter is string parameterString && parameterString.Contains("|"))
                    {
                        foreach (string param in parameterString.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            if (ConvertLogic(Mode.EqualTo, value, param))
                                return true;
                        }
                        return false;
                    }
                    else
                    {
                        return ConvertLogic(Mode.EqualTo, value, parameter);
                    }
                case Mode.EnumIsNot:
                    return ConvertLogic(Mode.EnumIs, value, parameter) == false;
                case Mode.Contains:

                    // Enum values test flags: HasFlag is true when every bit of the parsed
                    // parameter is set, so a parameter of 0 always matches.
                    if (value is System.Enum valueEnum2)
                    {
                        var matchEnum = (Enum)Enum.Parse(valueEnum2.GetType(), parameter.ToString());
                        return valueEnum2.HasFlag(matchEnum);
                    }
                    // Strings are checked before IEnumerable, so they are searched as
                    // case-sensitive substrings rather than as sequences of chars.
                    if (value is string str)
                    {
                        return (str.Contains(parameter.ToString()));
                    }
                    // Collections recurse per item, so flags, substrings and nested collections
                    // are found at any depth; items of other types, such as numbers, never match.
                    if (value is IEnumerable items)
                    {
                        foreach (var item in items)
                        {
                            if (ConvertLogic(Mode.Contains, item, parameter))
                                return true;
                        }
                        return false;
                    }
                    return false;
                case Mode.ContainsAny:

                    {
                        // The parameter must be a string. It is split on '|' and the result is
                        // true if Contains holds for any piece, so "x|y" on a list holding "axe"
                        // gives true.
                        var valueAll = parameter as string;
                        if (valueAll != null)
                        {
                            return valueAll.Split('|').Any(p => ConvertLogic(Mode.Contains, value, p));
                        }
                        else
                        {
                            throw new NotImplementedException("the parameter wasn't a string");
                        }
                    }
                case Mode.EnumContains:

                    // Same flag test as Contains, except that a non-enum value throws instead of
                    // giving false.
                    if (value is System.Enum valueEnumC)
                    {
                        var matchEnum = (Enum)Enum.Parse(valueEnumC.GetType(), parameter.ToString());
                        return valueEnumC.HasFlag(matchEnum);
                    }
                    throw new InvalidOperationException("Value isn't an enum!");


                case Mode.IsType:
                    // A Type parameter matches when the value's runtime type is that type or
                    // derives from or implements it. A null value gives false, since
                    // IsAssignableFrom(null) is false.
                    if (parameter is Type paramType)
                    {
                        return paramType.IsAssignableFrom(value?.GetType());
                    }
                    if (parameter is string paramString)
                    {
                        // A string parameter must equal the full type name exactly, such as
                        // "System.Int32" for an int; base types do not match.
                        return value.GetType().ToString() == paramString;
                    }

                    throw new NotImplementedException("Unhandled parameter type (in TrueIf.IsType) Param: " + parameter?.ToString());

                default:
                    throw new NotImplementedException();
            }


        }

        /// <summary>
        /// Only the boolean and enum-equality modes write back. Every other mode returns
        /// DependencyProperty.UnsetValue, which leaves the binding source unchanged.
        /// </summary>
        public object ConvertBack(
          object value,
          Type targetType,
          object parameter,
          CultureInfo culture)
        {
            switch (_mode)
            {
                case Mode.BooleanIsTrue:
                case Mode.HideIfFalse:
                    return ConverterHelpers.getBool(value);
                case Mode.BooleanIsFalse:
                    var valueBool = ConverterHelpers.getBool(value);
                    // Inverts the read bool and keeps null as null.
                    return valueBool == null ? (bool?)null : !valueBool.Value;

                case Mode.EqualTo:
                case Mode.EnumIs:
                    if (targetType.IsEnum)
                    {
                        var paramString = parameter as string;
                        // For an enum target, a true value turns the parameter into the enum. A
                        // string is parsed by name, and a parameter already of the target type is
                        // returned as is.
                        if (paramString != null && value != null && value.Equals(true))
                        {
                            return Enum.Parse(targetType, paramString);
                        }
                        else if (parameter?.GetType() == targetType)
                        {
                            if (value != null && value.Equals(true))
                            {
                                return parameter;
                            }
                            else
                            {
                                // A parameter of the target type with a false or null value writes
                                // null back.
                                return null;
                            }
                        }
                    }
                    // A string parameter whose value is not true, or a non-enum target, lands
                    // here, so the source keeps its value.
                    return DependencyProperty.UnsetValue;
                default:
                    return DependencyProperty.UnsetValue;
            }
        }
    }

    /// <summary>
    /// Maps a TrueIf test to Visibility. True gives Visibility.Hidden, which keeps the element's
    /// layout space; false gives Visible.
    /// </summary>
    [ValueConversion(typeof(object), typeof(Visibility))]
    public class HiddenIf : IValueConverter
    {
        /// <summary>
        /// Only these three presets exist, since the constructor is private.
        /// </summary>
        public static HiddenIf NotEqualTo { get; } = new HiddenIf(TrueIf.NotEqualTo);
        public static HiddenIf LessThan { get; } = new HiddenIf(TrueIf.LesserThan);
        public static HiddenIf NumberIsNaN { get; } = new HiddenIf(TrueIf.NumberIsNaN);


        //HelpMe: https://stackoverflow.com/questions/284477/passing-parameters-to-a-wpf-binding-converter

        //https://stackoverflow.com/questions/16140365/ivalueconverters-with-parameters/16140826#16140826




        private readonly TrueIf _converter;

        private HiddenIf(TrueIf converter)
        {
            _converter = converter;


        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Value and parameter pass through unchanged, so the parameter follows the wrapped
            // mode's rules.
            if (_converter.Convert(value, parameter))
                return Visibility.Hidden;
            return Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }


    }
}
