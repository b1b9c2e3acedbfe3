using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace CommonLib.HelperCode
{
    public class Unicode2AsciiEncoding
    {
        public static string Encode(string unicode)
        {
            unicode = unicode.Replace(@"\", @"\\");
            var sb = new StringBuilder();
            foreach (char c in unicode)
            {
                if (c > 127)
                    sb.Append(@"\u" + ((int)c).ToString("x4"));
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }

        public static string Decode(string encodedAscii)
        {
            // make up some marker that won't be in the string
            const string TEMP_MARKER = "_Qƞ⚒ČÛ☐bxȟ´©<⚖😽♭😒Ǹ¹IZ😙ĿĦȘÕ";
            // Doubled backslashes are hidden behind the marker before matching and restored as
            // single ones afterwards, which undoes Encode's doubling.
            encodedAscii = encodedAscii.Replace(@"\\", TEMP_MARKER);

            var re = new Regex(@"\\u(?<Value>[a-zA-Z0-9]{4})", RegexOptions.Compiled);
            return re.Replace(encodedAscii, m => ((char)int.Parse(m.Groups["Value"].Value, NumberStyles.HexNumber)).ToString())
                .Replace(TEMP_MARKER, @"\");
        }
        public static string Decode_Old(string encodedAscii)
        {
            while (encodedAscii.Contains(@"\\"))
            {
                encodedAscii = encodedAscii.Replace(@"\\", @"\");
            }
            var re = new Regex(@"\\u(?<Value>[a-zA-Z0-9]{4})", RegexOptions.Compiled);
            return re.Replace(encodedAscii, m => ((char)int.Parse(m.Groups["Value"].Value, NumberStyles.HexNumber)).ToString());
        }
    }
}
