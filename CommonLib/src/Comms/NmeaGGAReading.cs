/*
 * Parses a GGA position sentence into a reading with latitude and longitude in decimal degrees, in
 * its plain "$G…GGA" form or a "$JD," variant that carries an implement number. FromString rejects
 * malformed input by returning null or throwing FormatException depending on ignoreErrors, though
 * some bad readings return null either way. The result can be turned into WPF points and maps its
 * fix quality to a precision figure.
 */
using System;
using System.Windows;
using System.Windows.Media.Media3D;
using CommonLib.Comms.GPSModels;
using CommonLib.HelperCode;

namespace CommonLib.Comms {
    public class NmeaGGAReading : IHasImplementIndex, ICanUpdatePositionAndHeading {
        private static readonly IFormatProvider
            PROVIDER = System.Globalization.CultureInfo.InvariantCulture;

        public DateTime LocalTimeOfReading { get; set; }

        public DateTime GpsTime { get; set; }

        public double LatitudeDD { get; set; }
        public string NorthDirection { get; set; }

        public double LongitudeDD { get; set; }
        public string EastDirection { get; set; }

        public FixQuality FixQuality { get; set; }

        public int NumberOfSatellites { get; set; }

        public double HDOP { get; set; }

        public double Altitude { get; set; }
        public string AltitudeUnits { get; set; }

        public double GeoidalSeparation { get; set; }
        public string GeoidalSeparationUnits { get; set; }

        public double DifferentialTime { get; set; }

        public Implement ImplementIndex { get; set; }

        /// <summary>
        /// Numbers use the invariant culture, but GpsTime uses DateTime's default current-culture
        /// formatting, so the time text varies between machines.
        /// </summary>
        public override string ToString()
        {
            return GpsTime + "," +
                   LatitudeDD.ToString(System.Globalization
                       .CultureInfo.InvariantCulture)
                   + ","
                   +
                   LongitudeDD.ToString(System.Globalization
                       .CultureInfo.InvariantCulture)
                   + "," +
                   FixQuality + "," +
                   NumberOfSatellites.ToString(System.Globalization
                       .CultureInfo.InvariantCulture) + ","
                   + HDOP.ToString(
                       System.Globalization.CultureInfo.InvariantCulture) + ","
                   + Altitude.ToString(System.Globalization
                       .CultureInfo.InvariantCulture) + " " + AltitudeUnits +
                   "," + GeoidalSeparation.ToString(System.Globalization
                             .CultureInfo.InvariantCulture) +
                   "," + GeoidalSeparationUnits + "," +
                   DifferentialTime.ToString(System.Globalization
                       .CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// X is longitude and Y is latitude; ToPoint3D adds Altitude as Z.
        /// </summary>
        public Point ToPoint()
        {
            return new Point(LongitudeDD, LatitudeDD);
        }

        public Point3D ToPoint3D()
        {
            return new Point3D(LongitudeDD, LatitudeDD, Altitude);
        }

        public static NmeaGGAReading FromString(string nmeaString,
            bool ignoreErrors = false)
        {
            //$GPGGA,134658.00,5106.9792,N,11402.3003,W,2,09,1.0,1048.47,M,-16.27,M,08,AAAA*60
            //Where:
            // GGA          Global Positioning System Fix Data
            // 1.    123519       Fix taken at 12:35:19 UTC
            // 2.    4807.038,N   Latitude 48 deg 07.038' N
            // 3.    01131.000,E  Longitude 11 deg 31.000' E
            // 4.    1            Fix quality: 0 = invalid
            //                       1 = GPS fix (SPS)
            //                       2 = DGPS fix
            //                       3 = PPS fix
            //                       4 = Real Time Kinematic
            //                       5 = Float RTK
            //                       6 = estimated (dead reckoning) (2.3 feature)
            //                       7 = Manual input mode
            //                       8 = Simulation mode
            // 5.    08          Number of satellites being tracked
            // 6.    0.9         Horizontal dilution of position
            // 7.    545.4,M     Altitude, Meters, above mean sea level
            // 8.    46.9,M      Height of geoid (mean sea level) above WGS84
            //                       ellipsoid
            // 9.    (empty field) time in seconds since last DGPS update
            // 10.    (empty field) DGPS station ID number (0000-1023)
            // 11.    *47          the checksum data, always begins with *


            //PN-GPS: $JD,GGA,134658.00,5106.9792,N,11402.3003,W,2,09,1.0,1048.47,M,-16.27,M,08,AAAA*60
            var index = 0;
            // Example: "$JD,GPGGA2,…" has "GGA2," at offset 6, so index becomes 2 and the header
            // is rewritten to "$GPGGA,…". A "$JD," sentence without 1–3 after GGA keeps its "$JD"
            // header and fails the start check below.
            if (nmeaString.StartsWith("$JD,G") &&
                nmeaString.Substring(6).StartsWith("GGA")) {
                for (var i = 1; i <= 3; ++i) {
                    if (nmeaString.StartsWith("$JD,G")
                        && nmeaString.Substring(6).StartsWith("GGA" + i + ",")
                    ) {
                        index = i;
                        nmeaString = nmeaString.Replace("$JD,G", "$G");
                        nmeaString = nmeaString.Replace("GGA" + i + ",", "GGA,");
                        // Splitting is easier if we equalize
                        break;
                    }
                }
            }

            // The sample splits into 15 values: 0 header, 1 time, 2–3 latitude and hemisphere, 4–5
            // longitude and hemisphere, 6 fix quality, 7 satellites, 8 HDOP, 9–10 altitude and
            // unit, 11–12 geoidal separation and unit, 13 differential age, and 14 the rest up to
            // the checksum, which is not read.
            var values = nmeaString.Split(new[] {','});

            // Sanity checks
            if (!values[0].StartsWith("$G") ||
                !values[0].Substring(3).StartsWith("GGA"))
                if (ignoreErrors)
                    return null;
                else
                    throw new FormatException("Error parsing GGA string (start is wrong): '" + nmeaString + "'");

            if (values.Length < 13) {
                if (ignoreErrors)
                    return null;
                else
                    throw new FormatException(
                        "Error parsing GGA string (incorrect number of fields): '" +
                        nmeaString + "'");
            }

            // Empty coordinates, an unparsable time and a 0,0 position return null even when
            // ignoreErrors is false.
            if (string.IsNullOrWhiteSpace(values[4])
                || string.IsNullOrWhiteSpace(values[2])
            ) // Bad reading
                return null;

            DateTime gpsTime;
            try {
                // Accepts whole seconds or one to three decimal places, as in "134658.00"; the
                // sentence carries no date, so the date part is the current date.
                gpsTime = DateTime.ParseExact(values[1], new string[]
                    {"HHmmss", "HHmmss.f", "HHmmss.ff", "HHmmss.fff"}, PROVIDER,
                    System.Globalization.DateTimeStyles.None);
            } catch (System.FormatException) {
                return null;
            }

            // See IsValidDDMM_SS: only the position of the decimal point is checked, not the
            // digits or their range.
            if (!IsValidDDMM_SS(values[2]) ||
                !IsValidDDMM_SS(values[4])
            ) // bad
                if (ignoreErrors)
                    return null;
                else
                    throw new FormatException(
                        "Error parsing GGA string (incorrect number for DM2DD): '" +
                        nmeaString + "'");

            int fixQualityNumber, numberSatellites;
            double hdop, altitude;
            // Fix quality, satellite count, HDOP and altitude are required; an empty field fails
            // Parse and takes the error path.
            try {
                fixQualityNumber = Int32.Parse(values[6],
                    System.Globalization.CultureInfo.InvariantCulture);

                numberSatellites = Int32.Parse(values[7],
                    System.Globalization.CultureInfo.InvariantCulture);

                hdop = Double.Parse(values[8],
                    System.Globalization.CultureInfo.InvariantCulture);

                altitude = Double.Parse(values[9],
                    System.Globalization.CultureInfo.InvariantCulture);
            } catch (System.FormatException) {
                if (ignoreErrors)
                    return null;
                else
                    throw new FormatException("Error parsing GGA string (incorrect string for number): '" + nmeaString + "'");
            }

            // ImplementIndex is 0 for plain sentences and 1–3 for the "$JD," variants.
            var gGAReading = new NmeaGGAReading {
                LocalTimeOfReading = DateTime.Now,
                GpsTime = gpsTime,

                NorthDirection = values[3],
                LatitudeDD = UnitConversions.DM2DD(values[2], values[3]),

                EastDirection = values[5],
                LongitudeDD = UnitConversions.DM2DD(values[4], values[5]),

                FixQuality = (FixQuality) fixQualityNumber,

                NumberOfSatellites = numberSatellites,

                HDOP = hdop,

                Altitude = altitude,
                AltitudeUnits = values[10],
                ImplementIndex = (Implement) index
            };

            // A position of exactly 0,0 is treated as no position at all.
            if ((gGAReading.LatitudeDD == 0.0d) &&
                (gGAReading.LongitudeDD == 0.0d))
                return null; // Bad Reading

            // What if it's not defined?
            if (!Enum.IsDefined(typeof(FixQuality),
                (int) gGAReading.FixQuality))
                gGAReading.FixQuality = FixQuality.Unknown;

            // Geoidal separation is optional: an empty field leaves it 0, and a parse failure is
            // sent to Telemetry, skips the units and still returns the reading.
            try {
                if (values[11].Length > 0)
                    gGAReading.GeoidalSeparation =
                        Double.Parse(values[11],
                            System.Globalization.CultureInfo.InvariantCulture);
                gGAReading.GeoidalSeparationUnits = values[12];
            } catch (Exception e) {
                Telemetry.TrackException(e);
            }

            // Differential age is NaN when the field is missing, empty or unparsable, so callers
            // must test it with double.IsNaN rather than ==.
            if (values.Length > 13 && values[13].Length > 0) {
                try {
                    gGAReading.DifferentialTime =
                        Double.Parse(values[13],
                            System.Globalization.CultureInfo.InvariantCulture);
                } catch (System.FormatException) {
                    gGAReading.DifferentialTime = Double.NaN;
                }
            } else {
                gGAReading.DifferentialTime = Double.NaN;
            }

            return gGAReading;
        }

        /// <summary>
        /// Rejects a decimal point after offset 5: "4807.038" (point at 4) and "01131.000" (point
        /// at 5) pass, "123456.7" fails, and a value with no point passes.
        /// </summary>
        public static bool IsValidDDMM_SS(string data)
        {
            if (data.IndexOf(".") > 5)
                return false;
            return true;
        }

        /// <summary>
        /// Every fix quality not listed, including Unknown, falls to the default of 10.
        /// </summary>
        public double PrecisionEstimate {
            get {
                switch (FixQuality) {
                    case FixQuality.NoFix:
                        return Double.PositiveInfinity;
                    case FixQuality.DifferentialGpsFix:
                        return 2.75;
                    case FixQuality.FixedRealTimeKinematic:
                        return 0.03;
                    case FixQuality.FloatRealTimeKinematic:
                        return 0.6;
                    default:
                        return 10;
                }
            }
        }
    }
}
