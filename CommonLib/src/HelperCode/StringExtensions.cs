/*
 * String helpers for search matching, display formatting, length limits and cleanup. Search and
 * ToSentence hold most of the logic; the others wrap a single framework call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace CommonLib.HelperCode
{
    public static class StringExtensions
    {
        /// <summary>
        /// True when every space-separated token of term, upper-cased, is a substring of at least
        /// one query item. Each matched token is removed, and the method returns as soon as none
        /// remain. For example, "red car" against "CARPET" then "RED" succeeds. An empty or
        /// all-space term yields only blank tokens, which any item contains, so it matches whenever
        /// at least one non-null item is given.
        /// </summary>
        public static bool Search(this string term, params string[] queryItems)
        {
            queryItems = queryItems.Where(q => q != null).Select(q => q.ToUpper()).ToArray();
            var tokens = term.ToUpper().Split(' ').ToList();

            foreach (var queryItem in queryItems)
            {
                foreach (var token in tokens.ToList())
                {
                    if (queryItem.Contains(token))
                    {
                        tokens.Remove(token);
                        if (!tokens.Any()) return true;
                    }
                }
            }
            return false;
        }

        public static string ToTitleCase(this string text)
        {
            return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(text);
        }


        /// <summary>
        /// Splits a compact identifier into words: capitalizes the first character and adds a space
        /// before each character that is not lower-case and does not continue a run
        /// TypeHelpers.IsNumeric accepts. For example, "nadDatum" becomes "Nad Datum" and then "NAD
        /// Datum". Null or empty input returns null.
        /// </summary>
        public static string ToSentence(this string text)
        {
            if (text == null || text.Length == 0)
                return null;

            StringBuilder sb = new StringBuilder(32);

            sb.Append(char.ToUpper(text[0]));
            bool wasNumeric = TypeHelpers.IsNumeric(text[0]);
            bool isNumeric = wasNumeric;
            for (int i = 1; i < text.Length; i++)
            {
                isNumeric = TypeHelpers.IsNumeric(text[i]);
                if (isNumeric && !wasNumeric)
                {
                    sb.Append(" ");
                    sb.Append(text[i]);
                }
                else if (char.IsLower(text[i]) || isNumeric)
                {
                    sb.Append(text[i]);
                }
                else
                {
                    sb.Append(" ");
                    sb.Append(text[i]);
                }
                wasNumeric = isNumeric;
            }
            string sentence = sb.ToString();
            // Upper-cases an acronym only at the start followed by a space or between two spaces,
            // so a trailing "Utm" with no space after it stays as it is.
            void capitalizeAcronym(string acronym)
            {
                if (sentence.StartsWith(acronym + " "))
                    sentence = acronym.ToUpper() + sentence.Substring(acronym.Length);
                var foundWord = " " + acronym + " ";
                if (sentence.Contains(foundWord))
                    sentence = sentence.Replace(foundWord, foundWord.ToUpper());
            }
            capitalizeAcronym("Nad");
            capitalizeAcronym("Wgs");
            capitalizeAcronym("Utm");
            return sentence;
        }

        public static string Repeat(this string value, int count)
        {
            return string.Concat((Enumerable.Repeat(value, count)));
        }

        public static bool EqualsIgnoringCase(this string a, string b)
        {
            return a.Equals(b, StringComparison.InvariantCultureIgnoreCase);
        }

        public static bool Contains(this string source, string toCheck, StringComparison comp)
        {
            // A null source yields false, because the lifted comparison of null with 0 is false.
            return source?.IndexOf(toCheck, comp) >= 0;
        }


        /// <summary>
        /// pattern is a regular expression, not literal text, so characters such as '.' or '(' keep
        /// their regex meaning.
        /// </summary>
        public static int CountStringOccurrences(this string text, string pattern)
        {
            return Regex.Matches(text, pattern).Count;
        }


        /// <summary>
        /// Cuts to at most maxLength characters; a negative maxLength makes Substring throw
        /// whenever source is non-empty.
        /// </summary>
        public static string LimitLength(this string source, int maxLength)
        {
            if (source.Length <= maxLength)
                return source;
            return source.Substring(0, maxLength);
        }


        // http://stackoverflow.com/questions/141584/regex-replace-to-remove-non-printable-ascii-characters-produces-unexpected-resul?answertab=oldest#tab-top
        public static string RemoveNonPrintableCharacters(this string objectData)
        {
            // Also removes numeric XML character references such as "&#x1F;", whatever their
            // value.
            const string NON_PRINTABLE_XML_PATTERN = @"(?:&#x[0-9A-Fa-f]+;|[\x00-\x08\x0B-\x0C\x0E-\x1F\x7F])";
            // Tab, LF and CR are kept, because the pattern's ranges skip them.
            return Regex.Replace(objectData, NON_PRINTABLE_XML_PATTERN, String.Empty, RegexOptions.Compiled);
        }
    }
}
