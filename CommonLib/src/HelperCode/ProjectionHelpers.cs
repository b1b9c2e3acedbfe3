using System;

namespace CommonLib.HelperCode
{
    public class ProjectionHelpers
    {
        /// <summary>
        /// Given a longitude, this function returns its respective WGS84 UTM zone number.
        /// This function is only defined for longitude values bound from -180 to 180.
        /// If a longitude value outside of this range is given, it will throw an ArgumentOutOfRangeException.
        /// </summary>
        public static int GetWgs84UtmZoneNumber(double longitude)
        {
            // Bounds are inclusive, so both -180 and 180 pass this check.
            if (longitude < -180 || longitude > 180)
            {
                throw new ArgumentOutOfRangeException("Longitude must be a value from -180 to 180 degrees.");
            }

            // This handles a special case where 180 is a valid input.
            if (longitude == 180)
            {
                // Without this, 180 would give zone 61; it is the eastern edge of zone 60.
                return 60;
            }

            // Six-degree bands counted from -180, so -180 gives zone 1 and 3 gives zone 31.
            return (int)Math.Floor(((longitude + 180) / 6.0)) + 1;
        }

        public static int GetWgs84UtmZoneNumberFromEpsgNumber(int epsg)
        {
            // 327xx codes are southern UTM zones 1..60, and 326xx codes are northern ones.
            if (epsg > 32700 && epsg < 32761)
            {
                return epsg - 32700;
            }
            else if (epsg > 32600 && epsg < 32661)
            {
                return epsg - 32600;
            }
            else
            {
                throw new Exception("An EPSG value of '" + epsg + "' is invalid.");
            }
        }

        public static string GetWgs84UtmHemisphereFromEpsgNumber(int epsg)
        {
            if (epsg > 32700 && epsg < 32761)
            {
                return "S";
            }
            else if (epsg > 32600 && epsg < 32661)
            {
                return "N";
            }
            else
            {
                throw new Exception("An EPSG value of '" + epsg + "' is invalid.");
            }
        }

        public static int GetWgs84UtmEpsgNumber(double longitude, double latitude)
        {
            int epsg = 32600;

            // A latitude of exactly 0 is put in the southern set, 327xx.
            if (latitude <= 0)
            {
                epsg += 100;
            }

            // Unlike GetWgs84UtmZoneNumber, this has no range check; 180 is the eastern edge of
            // zone 60.
            int zone = (int)Math.Floor(((longitude + 180) / 6.0)) + 1;
            if (zone > 60) zone = 60;

            return epsg + zone;
        }

        public static int GetWgs84UtmEpgsNumberFromZoneAndHemisphere(int zone, string hemisphere = "")
        {
            int epsg = 32600;

            // Only "s" in either case selects south; any other text, or empty, means north.
            if (!string.IsNullOrEmpty(hemisphere) && (hemisphere.ToLowerInvariant() == "s"))
            {
                epsg += 100;
            }

            return epsg + zone;
        }

        public static string GetWgs84UtmProj4DefFromEpsgString(string epsg)
        {
            string southOption = "";
            // Expects text such as "EPSG:32633", where the number follows the first colon.
            int epsgCode = Convert.ToInt32(epsg.Split(':')[1]);
            int zone = epsgCode - 32600;

            // A result of 100 or more means a 327xx code, so the zone is offset by a further 100
            // and marked south.
            if (zone >= 100)
            {
                southOption = " +south";
                zone = zone - 100;
            }

            return "+proj=utm +zone=" + zone + southOption + " +ellps=WGS84 +datum=WGS84 +units=m +no_defs";
        }

        public static string GetWgs84UtmProj4DefFromZone(int zone, string hemisphere)
        {
            string southOption = hemisphere.ToUpperInvariant() == "S" ? " +south" : "";
            return "+proj=utm +zone=" + zone + southOption + " +ellps=WGS84 +datum=WGS84 +units=m +no_defs";
        }

        public static string GetWgs84UtmProj4Def(double longitude, double latitude)
        {
            var zone = GetWgs84UtmZoneNumber(longitude);

            // Matches GetWgs84UtmEpsgNumber in treating a latitude of 0 as south.
            string southOption = latitude <= 0 ? " +south" : "";

            return "+proj=utm +zone=" + zone + southOption + " +ellps=WGS84 +datum=WGS84 +units=m +no_defs";
        }
    }
}
