/*
 * Counts non-overlapping occurrences of needle by how much shorter haystack gets once every
 * occurrence is removed.
 */
using System;

namespace CommonLib.HelperCode
{
    public static class StringHelper
    {
        public static int CountOccurrences(this string haystack, string needle)
        {
            string replacedString = haystack.Replace(needle, "");
            // Example: "abcabc" with "bc" shrinks from 6 to 2, so (6-2)/2 = 2.
            return (haystack.Length - replacedString.Length) / needle.Length;
        }
    }
}
