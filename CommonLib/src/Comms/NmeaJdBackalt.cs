/*
 * Parses a comma-separated position sentence into decimal-degree latitude and longitude, an
 * altitude and a flag called Good.
 */
using System;
using System.Globalization;
using CommonLib.HelperCode;

namespace CommonLib.Comms {
    public class NmeaJdBackalt : ICanUpdatePositionAndHeading {
        public DateTime LocalTimeOfReading { get; set; }

        public DateTime GpsTime { get; set; }

        public double LatitudeDD { get; set; }

        public string NorthDirection { get; set; }

        public double LongitudeDD { get; set; }

        public string EastDirection { get; set; }

        public double Altitude { get; set; }

        public bool Good { get; set; }

        /// <summary>
        /// Reads fields 2–7 by position with no checks, so fewer than eight fields or a non-numeric
        /// altitude throws. GpsTime is not set, and Good is true only when field 7 starts with "1".
        /// </summary>
        internal static NmeaJdBackalt FromString(string sNMEAString)
        {
            var fields = sNMEAString.Split(new[] {','});
            return new NmeaJdBackalt {
                LocalTimeOfReading = DateTime.Now,
                LatitudeDD = UnitConversions.DM2DD(fields[2], fields[3]),
                LongitudeDD = UnitConversions.DM2DD(fields[4], fields[5]),
                Altitude = Double.Parse(fields[6],
                    CultureInfo.InvariantCulture),
                Good = fields[7].StartsWith("1")
            };
        }
    }
}
