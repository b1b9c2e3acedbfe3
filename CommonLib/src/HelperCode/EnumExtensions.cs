/*
 * Turns an enum value into readable text. A plain enum yields the text of its Description
 * attribute, or else its member name split into words. A flags enum yields the same for every
 * defined member the value contains, joined with ", ". Description chooses the members,
 * getDescription turns each one into text, and toFriendlyName splits names at case and digit
 * boundaries.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Creating an extension method just to reduce the amount of code we have to write when trying to get the
    /// Description of an enum value set via the Description custom attribute.
    /// </summary>
    public static class EnumExtensions
    {
        public static string Description(this Enum value)
        {
            if (value == null)
                return string.Empty;

            var items = new List<string>();

            var isFlagged = value.GetType().GetCustomAttributes<FlagsAttribute>().Any();

            if (!isFlagged)
            {
                getDescription(value, items, value);
            }
            else
            {
                var values = Enum.GetValues(value.GetType());
                foreach (Enum val in values)
                {
                    // HasFlag is true for a zero-valued member whatever the value, so a defined
                    // zero member such as None is always listed. Combined members defined in the
                    // enum are listed as well.
                    if (value.HasFlag(val))
                    {
                        getDescription(value, items, val);
                    }
                }
            }

            return string.Join(", ", items);
        }

        private static void getDescription(Enum value, List<string> output, Enum v)
        {
            // ToString gives a member name only for a value defined as a single member. A
            // combination or an undefined number (for example "3" or "A, B") finds no field and
            // falls through to the friendly name.
            var fi = value.GetType().GetField(v.ToString());

            if (fi != null)
            {
                if (fi.GetCustomAttributes(typeof(DescriptionAttribute), false) is DescriptionAttribute[] attributes && attributes.Length > 0)
                {
                    output.Add(attributes[0].Description);
                    return;
                }
            }

            output.Add(toFriendlyName(v.ToString()));
        }

        private static string toFriendlyName(string value)
        {
            if (value == null)
                return string.Empty;

            if (value.Trim().Length == 0)
                return string.Empty;

            var result = value;
            // Uppercasing the first character makes a lowerCamel name start a word, so maxValue
            // becomes Max Value.
            result = result.Substring(0, 1).ToUpperInvariant() + result.Substring(1, result.Length - 1);

            var parts = new List<string>();

            // Only the first match is used. For example, HTTPServer2Go splits into HTTP, Server, 2
            // and Go, while for Foo_Bar the match stops at the underscore and only Foo is kept.
            var match = Regex.Match(result, @"([A-Z]+(?![a-z])|\d+|[A-Z][a-z]+|(?![A-Z])[a-z]+)+");
            if (match.Success)
            {
                foreach (Capture capture in match.Groups[1].Captures)
                {
                    parts.Add(capture.Value);
                }
            }

            return string.Join(@" ", parts.ToArray());
        }
    }
}
