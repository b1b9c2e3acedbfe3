/*
 * Compares the ToString text of two values by walking both strings together. Where both positions
 * start a digit run, the runs are compared as whole numbers; otherwise single characters are
 * compared case-insensitively. Compare treats null as empty text and negates the result for
 * descending order.
 */
using System;
using System.Collections.Generic;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Orders by text, reading runs of digits as numbers, so "Zone 2" comes before "Zone 10".
    /// Letters compare without regard to case.
    /// </summary>
    public class NaturalSortComparer<T> : IComparer<T>
    {
        private readonly bool _ascending;

        public NaturalSortComparer(bool ascending = true)
        {
            _ascending = ascending;
        }

        public int Compare(T x, T y)
        {
            int result = compare(x?.ToString() ?? string.Empty, y?.ToString() ?? string.Empty);
            return _ascending ? result : -result;
        }

        private static int compare(string a, string b)
        {
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                {
                    int startA = i, startB = j;
                    while (i < a.Length && char.IsDigit(a[i])) i++;
                    while (j < b.Length && char.IsDigit(b[j])) j++;
                    var numberA = a.Substring(startA, i - startA).TrimStart('0');
                    var numberB = b.Substring(startB, j - startB).TrimStart('0');
                    // With leading zeros stripped, the longer run is the larger number and equal
                    // lengths compare digit by digit, so runs of any length work. "007" against
                    // "12" becomes "7" against "12", and 7 sorts first.
                    int byValue = numberA.Length != numberB.Length
                        ? numberA.Length.CompareTo(numberB.Length)
                        : string.CompareOrdinal(numberA, numberB);
                    if (byValue != 0)
                    {
                        return byValue;
                    }
                }
                else
                {
                    int byChar = char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[j]));
                    if (byChar != 0)
                    {
                        return byChar;
                    }
                    i++;
                    j++;
                }
            }
            // When one string runs out, the one with more left sorts later, so "Zone" precedes
            // "Zone 2".
            return (a.Length - i).CompareTo(b.Length - j);
        }
    }
}
