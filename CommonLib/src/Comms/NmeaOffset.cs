/*
 * Parses offset sentences in two forms. "$JD,IGRADE_OFFSETS" needs four fields and yields only a
 * vertical offset, with implement index -1. Any other sentence needs nine fields, with inline,
 * lateral and vertical values at fields 3, 5 and 7. A wrong field count or a bad number throws.
 */
using System;
using System.Globalization;

namespace CommonLib.Comms
{
    public class NmeaOffset
    {
        public DateTime LocalTimeOfReading { get; set; } = DateTime.Now;
        public double LateralOffset { get; set; }
        public double InlineOffset { get; set; }
        public double VerticalOffset { get; set; }

        public int ImplementIndex { get; set; }

        private readonly static CultureInfo PROVIDER = CultureInfo.InvariantCulture;

        public static NmeaOffset FromString(string nmeaString)
        {
            var words = nmeaString.Split(',');

            // The prefix is checked before the field count, because each form has its own length.
            if (nmeaString.StartsWith("$JD,IGRADE_OFFSETS"))
            {
                if (words.Length != 4)
                {
                    throw new Exception("Error parsing offset string (incorrect number of fields): '" + nmeaString + "'");
                }

                return new NmeaOffset
                {
                    VerticalOffset = double.Parse(words[2], PROVIDER),
                    ImplementIndex = -1,
                };
            }
            else
            {
                if (words.Length != 9)
                {
                    throw new Exception("Error parsing offset string (incorrect number of fields): '" + nmeaString + "'");
                }

                // "VEH" maps to 0; otherwise the second character's digit is used, so "I2" gives
                // 2. A non-digit character yields -1 from GetNumericValue, and a one-character
                // field throws IndexOutOfRangeException.
                int offsetImplementIndex = (words[2] == "VEH" ? 0 : (int)char.GetNumericValue(words[2][1]));
                return new NmeaOffset
                {
                    InlineOffset = double.Parse(words[3], PROVIDER),
                    LateralOffset = double.Parse(words[5], PROVIDER),
                    VerticalOffset = double.Parse(words[7], PROVIDER),
                    ImplementIndex = offsetImplementIndex,
                };
            }
        }
    }
}
