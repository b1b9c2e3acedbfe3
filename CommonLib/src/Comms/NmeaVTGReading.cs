using CommonLib.Comms;
using CommonLib.Comms.GPSModels;
using System;
using System.Globalization;

namespace CommonLib.Comms
{
    /// <summary>
    /// Parses a VTG sentence, including the numbered "$JD,GxVTGn," form that tags implement n.
    /// </summary>
    public class NmeaVTGReading : IHasImplementIndex
    {
        public DateTime LocalTimeOfReading { get; private set; }

        /// <summary>
        /// In degrees, clockwise from north. (unit: °)
        /// </summary>
        /// <returns>The heading in degrees (clockwise from north).</returns>
        public double Heading { get; private set; }

        public double? HeadingMagnetic { get; private set; }

        /// <summary>
        /// The ground speed, in kilometers per hour. (unit: km/h)
        /// </summary>
        /// <returns>The ground speed, in kilometers per hour.</returns>
        public double GroundSpeed { get; private set; }

        public Implement ImplementIndex { get; set; }

        static readonly char[] NMEA_SEPARATORS = new char[] { ',', '*' };

        public static NmeaVTGReading FromString(string nmeaString, bool ignoreErrors = false)
        {
            int implement = 0;

            // Character 5 is the talker letter after "$JD,G", so "VTG" starts at index 6.
            if (nmeaString.StartsWith("$JD,G") && nmeaString.Substring(6).StartsWith("VTG"))
            {
                for (int u = 1; u <= 3; u++)
                {
                    // Rewrites "$JD,GxVTGn," into a plain "$GxVTG," sentence so both forms split
                    // into the same field positions.
                    if (nmeaString.StartsWith("$JD,G") && nmeaString.Substring(6).StartsWith("VTG" + u + ","))
                    {
                        implement = u;
                        nmeaString = nmeaString
                            .Replace("$JD,G", "$G")
                            .Replace("VTG" + u + ",", "VTG,");
                        break;
                    }
                }
            }

            // '*' is a separator so the checksum ends up as its own last field.
            string[] parts = nmeaString.Split(NMEA_SEPARATORS);
            // Both 10 and 11 fields are accepted because receivers differ in their trailing
            // fields.
            if (parts.Length != 10 && parts.Length != 11) // stock JD uses 11 fields, and the Ag Leaders InCommand outputs 10
            {
                if (ignoreErrors) { return null; }
                throw new Exception("Error parsing VTG string (incorrect number of fields): '" + nmeaString + "'");
            }

            // Check for GPS correction unavailible message
            if (string.IsNullOrWhiteSpace(parts[1]))
            {
                return null;
            }
            return new NmeaVTGReading
            {
                LocalTimeOfReading = DateTime.Now,
                Heading = double.Parse(parts[1], CultureInfo.InvariantCulture),
                HeadingMagnetic = !string.IsNullOrWhiteSpace(parts[3]) ? (double?)double.Parse(parts[3], CultureInfo.InvariantCulture) : null,
                GroundSpeed = double.Parse(parts[7], CultureInfo.InvariantCulture),
                ImplementIndex = (Implement)implement,
            };
        }
    }
}
