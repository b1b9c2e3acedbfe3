/*
 * Converts text to and from Base64 through UTF-8 bytes, and decoding also normalizes line endings.
 */
using System;
using System.Text;

namespace CommonLib.HelperCode
{
    public class Base64
    {
        public static string Encode(string plainText)
        {
            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            return System.Convert.ToBase64String(plainTextBytes);
        }

        public static string Decode(string base64EncodedData)
        {
            var base64EncodedBytes = System.Convert.FromBase64String(base64EncodedData);

            // CRLF and lone CR are folded to LF first, so each line break becomes exactly one
            // Environment.NewLine rather than two.
            return System.Text.Encoding.UTF8.GetString(base64EncodedBytes).
                       Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", Environment.NewLine);
        }
    }
}
