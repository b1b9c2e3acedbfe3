namespace CommonLib.HelperCode {
    using System;
    using System.Runtime.CompilerServices;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using NGettext.Wpf;

    /// <summary>
    /// CoordsConvert includes all the functions needed for converting Latitude and Longitude coordinates to and from Universal Transverse Mercator (UTM)
    /// </summary>
    public class CoordsConvert {
        /// <summary>
        /// Defined the pi/180, Degrees to Radians.
        /// </summary>
        public static readonly double dCvtDeg2Rad = Math.PI / 180d;

        /// <summary>
        /// Defined the 180/pi, Radians to Degrees.
        /// </summary>
        public static readonly double dCvtRad2Deg = 180d / Math.PI;

        /// <summary>
        /// Defined the first eccentricity squared in the equations.
        /// </summary>
        public static readonly double eccSquared = 0.00669438;

        /// <summary>
        /// Defined the radius at the equator of the earth.
        /// </summary>
        public static readonly double dEquatorialRadius = 6378137.0;

        /// <summary>
        /// Defined the scale reduction in the center meridian
        /// </summary>
        public static readonly double dScaleFactor = 0.9996;

        /// <summary>
        /// defines ratio of 1 flattening of ellipsoid
        /// </summary>
        public static readonly double dDenominatorOfFlatteningRatio = 298.257223563;

        /// <summary>
        /// Shared instance; its UTMZone and CentralMeridian settings are read by ILatLon2UTM, so
        /// changing them affects every caller that uses this instance.
        /// </summary>
        public static readonly CoordsConvert CCON = new CoordsConvert();

        /// <summary>
        /// -1 means no zone is fixed, and ILatLon2UTM then picks the zone from each point's
        /// longitude and latitude.
        /// </summary>
        private int _uTMZone = -1;

        public double CentralMeridian { get; set; } = double.MinValue;

        public int UTMZone {
            get {
                return _uTMZone;
            }

            // Setting the zone also resets CentralMeridian to that zone's meridian, so set UTMZone
            // before any custom CentralMeridian or the custom value is overwritten.
            set {
                _uTMZone = value;
                // For example, zone 14 gives 6*14-183 = -99 degrees.
                CentralMeridian = value == -1 ? double.MinValue : DSet_CentralMeridian_from_UtmZone(UTMZone);
            }
        }
        /// <summary>
        /// CEllipsoid is defined by default equitorial radius and
        ///   Eccentricity-squared, based upon oblate ellipse
        /// https://www.scientificlib.com/en/Mathematics/Planet/index.html
        /// </summary>
        public class CEllipsoid {
            /// <summary>
            /// The stored name, radius and eccentricity are only held here; the conversions below
            /// use the fixed WGS-84 style constants instead.
            /// </summary>
            private readonly string _sName;

            private readonly double _equatorialRadius;

            private readonly double _eccentricitySquared;

            /// <summary>
            /// Inititalizes a new instance of the <see cref="CEllipsoid"/> class.
            /// </summary>
            /// <param name="name">Name of CEllipsoid</param>
            /// <param name="radius">Equitorial radius</param>
            /// <param name="ecc">Eccentricity squared</param>
            public CEllipsoid(string name, double radius, double ecc) {
                _sName = name;
                _equatorialRadius = radius;
                _eccentricitySquared = ecc;
            }
        }

        /// <summary>
        /// format array of named ellipsoids based upon
        /// http://earth-info.nga.mil/GandG/publications/tr8350.2/wgs84fin.pdf
        /// </summary>
        /// <returns>A CEllipsoid[]</returns>
        private static CEllipsoid[] ellipsoidLoad() {
            // iCount must equal the number of entries that follow, or the array is short and an
            // index throws, or it keeps null slots at the end.
            int iCount = 23, i = 0;
            CEllipsoid[] ellipsoid = new CEllipsoid[iCount];
            ellipsoid[i++] = new CEllipsoid("Airy", 6377563.0, 0.00667054);
            ellipsoid[i++] = new CEllipsoid("Australian National", 6378160.0, 0.006694542);
            ellipsoid[i++] = new CEllipsoid("Bessel 1841", 6377397.0, 0.006674372);
            ellipsoid[i++] = new CEllipsoid("Bessel 1841 (Nambia) ", 6377484.0, 0.006674372);
            ellipsoid[i++] = new CEllipsoid("Clarke 1866", 6378206.0, 0.006768658);
            ellipsoid[i++] = new CEllipsoid("Clarke 1880", 6378249.0, 0.006803511);
            ellipsoid[i++] = new CEllipsoid("Everest", 6377276.0, 0.006637847);
            ellipsoid[i++] = new CEllipsoid("Fischer 1960 (Mercury) ", 6378166.0, 0.006693422);
            ellipsoid[i++] = new CEllipsoid("Fischer 1968", 6378150.0, 0.006693422);
            ellipsoid[i++] = new CEllipsoid("GRS 1967", 6378160.0, 0.006694605);
            ellipsoid[i++] = new CEllipsoid("GRS 1980", 6378137.0, 0.00669438);
            ellipsoid[i++] = new CEllipsoid("Helmert 1906", 6378200.0, 0.006693422);
            ellipsoid[i++] = new CEllipsoid("Hough", 6378270.0, 0.00672267);
            ellipsoid[i++] = new CEllipsoid("International", 6378388.0, 0.00672267);
            ellipsoid[i++] = new CEllipsoid("Krassovsky", 6378245.0, 0.006693422);
            ellipsoid[i++] = new CEllipsoid("Modified Airy", 6377340.0, 0.00667054);
            ellipsoid[i++] = new CEllipsoid("Modified Everest", 6377304.0, 0.006637847);
            ellipsoid[i++] = new CEllipsoid("Modified Fischer 1960", 6378155.0, 0.006693422);
            ellipsoid[i++] = new CEllipsoid("South American 1969", 6378160.0, 0.006694542);
            ellipsoid[i++] = new CEllipsoid("WGS 60", 6378165.0, 0.006693422);
            ellipsoid[i++] = new CEllipsoid("WGS 66", 6378145.0, 0.006694542);
            ellipsoid[i++] = new CEllipsoid("WGS-72", 6378135.0, 0.006694318);
            ellipsoid[i++] = new CEllipsoid("WGS-84", 6378137.0, 0.00669438);

            return ellipsoid;
        }

        /// <summary>
        /// Latitude/Longitude to UTM conversion using eq. 8-4 thru 8-15
        /// from USGS, Bulletin 1532, 2nd printing 1984
        /// Calculation UTM E & N from Lat & Long.
        /// </summary>
        /// <param name="dLat"> Process Latitude Degrees </param>
        /// <param name="dLon"> Process Longitude Degrees </param>
        /// <param name="utmEasting"> UTM East  Meters </param>
        /// <param name="utmNorthing"> UTM North Meters </param>
        /// <param name="utmZone"> Zone number 1-60. If utmZone equals -1, it will be computed cased on latitude and longitude values. </param>
        public static void ConvertLlToUtm(double dLat, double dLon, out double utmEasting, out double utmNorthing, int utmZone = -1) {
            // Convert to radians
            double dLatitude = dLat * dCvtDeg2Rad;

            // Normalize the longitude to -180 to 180.
            double dLongitude = dLon + 180.0 - (int)((dLon + 180.0) / 360.0) * 360 - 180.0;

            // Convert to radians
            double dLongitudeInRadians = dLongitude * dCvtDeg2Rad;

            // compute UTM zone
            int iUtmZone = utmZone;
            // Any zone outside 1..60, including the default -1, is treated as "not given" and
            // derived from the point.
            if (utmZone < 1 || utmZone > 60) {
                // The normalized longitude is passed, so longitudes such as 190 land in a valid
                // zone instead of producing 0.
                iUtmZone = IGetUtmZone(dLat, dLongitude);
            }

            // set Central Meridian in radians
            double dCentralMeridianInRadians = (6 * iUtmZone - 183) * dCvtDeg2Rad;

            // dMuSquared calculate
            double dMuSquared = eccSquared / (1.0 - eccSquared);

            // dValueN calculate
            double n = dEquatorialRadius / Math.Sqrt(1 - eccSquared * Math.Sin(dLatitude) * Math.Sin(dLatitude));

            // dValueX calculate
            double t = Math.Tan(dLatitude) * Math.Tan(dLatitude);

            // dValueC calculate
            double c = dMuSquared * Math.Cos(dLatitude) * Math.Cos(dLatitude);

            // A calculate
            double a = Math.Cos(dLatitude) * (dLongitudeInRadians - dCentralMeridianInRadians);

            // dValueM calculate
            double m = dEquatorialRadius * ((1 - eccSquared / 4 - 3 * eccSquared * eccSquared / 64 - 5 * eccSquared * eccSquared * eccSquared / 256) * dLatitude -
                (3 * eccSquared / 8 + 3 * eccSquared * eccSquared / 32 + 45 * eccSquared * eccSquared * eccSquared / 1024) * Math.Sin(2 * dLatitude) +
                (15 * eccSquared * eccSquared / 256 + 45 * eccSquared * eccSquared * eccSquared / 1024) * Math.Sin(4 * dLatitude) -
                (35 * eccSquared * eccSquared * eccSquared / 3072) * Math.Sin(6 * dLatitude));

            // dUTMEasting calculate
            utmEasting = (dScaleFactor * n * (a + (1 - t + c) * a * a * a / 6 + (5 - 18 * t + t * t + 72 * c - 58 * dMuSquared) * a * a * a * a * a / 120) + 500000.0);

            // dUTMNorthing calculate
            utmNorthing = (dScaleFactor * (m + n * Math.Tan(dLatitude) * (a * a / 2 + (5 - t + 9 * c + 4 * c * c) * a * a * a * a / 24 + (61 - 58 * t + t * t + 600 * c - 330 * dMuSquared) * a * a * a * a * a * a / 720)));
            // The hemisphere comes from the sign of the latitude, not from the zone, so points
            // just south of the equator get the false northing of 10,000,000 m.
            if (dLat < 0.0) {
                utmNorthing += 10000000.0; // 10000000 meter offset for souther the equator
            }
        }

        /// <summary>
        /// LatLon2UTM.
        /// </summary>
        /// <param name="dLat">set value.</param>
        /// <param name="dLon">set value.</param>
        /// <param name="UTMNorthing">set value.</param>
        /// <param name="UTMEasting">set value.</param>
        /// <param name="sUtmZone">set value.</param>
        /// <returns>A int.</returns>
        public int ILatLon2UTM(double dLat, double dLon, ref double UTMNorthing, ref double UTMEasting, ref string sUtmZone) {
            // Convert to radians
            double dLatitude = dLat * dCvtDeg2Rad;

            // Normalize the longitude to -180 to 180.
            double dLongitude = dLon + 180.0 - (int)((dLon + 180.0) / 360.0) * 360 - 180.0;

            // Convert to radians
            double dLongitudeInRadians = dLongitude * dCvtDeg2Rad;

            // compute UTM zone
            int iUtmZone = -1;
            // An instance-level zone, when set, overrides the point's own zone so that all points
            // share one grid.
            if (UTMZone == -1) {
                iUtmZone = IGetUtmZone(dLat, dLongitude);
            } else {
                iUtmZone = UTMZone;
            }

            // determin NorthSouth letter
            sUtmZone = iUtmZone.ToString() + sUtmLetterNS(dLat);

            // determine CentralMeridianDegs
            double dCentralMeridianDegs = double.MinValue;

            // set central meridian
            if (CentralMeridian == double.MinValue) {
                // CentralMeridian still at its MinValue sentinel means no meridian was set, so it
                // is derived from the chosen zone.
                dCentralMeridianDegs = DSet_CentralMeridian_from_UtmZone(iUtmZone);
            } else {
                dCentralMeridianDegs = CentralMeridian;
            }

            // set central meridian in radians
            double dCentralMeridianInRadians = dCentralMeridianDegs * dCvtDeg2Rad;

            // dMuSquared calculate
            double dMuSquared = eccSquared / (1.0 - eccSquared);

            // dValueN calculate
            double n = dEquatorialRadius / Math.Sqrt(1.0 - eccSquared * Math.Sin(dLatitude) * Math.Sin(dLatitude));

            // dValueX calculate
            double t = Math.Tan(dLatitude) * Math.Tan(dLatitude);

            // dValueC calculate
            double c = dMuSquared * Math.Cos(dLatitude) * Math.Cos(dLatitude);

            // A calculate
            double a = Math.Cos(dLatitude) * (dLongitudeInRadians - dCentralMeridianInRadians);

            // dValueM calculate
            double m = dEquatorialRadius * ((1 - eccSquared / 4 - 3 * eccSquared * eccSquared / 64 - 5 * eccSquared * eccSquared * eccSquared / 256) * dLatitude -
                    (3 * eccSquared / 8 + 3 * eccSquared * eccSquared / 32 + 45 * eccSquared * eccSquared * eccSquared / 1024) * Math.Sin(2 * dLatitude) +
                    (15 * eccSquared * eccSquared / 256 + 45 * eccSquared * eccSquared * eccSquared / 1024) * Math.Sin(4 * dLatitude) -
                    (35 * eccSquared * eccSquared * eccSquared / 3072) * Math.Sin(6 * dLatitude));
            // dUTMEasting calculate
            UTMEasting = dScaleFactor * n * (a + (1 - t + c) * a * a * a / 6 + (5 - 18 * t + t * t + 72 * c - 58 * dMuSquared) * a * a * a *
                    a * a / 120) + 500000.0;

            // dUTMNorthing calculate
            UTMNorthing = dScaleFactor * (m + n * Math.Tan(dLatitude) * (a * a / 2 + (5 - t + 9 * c + 4 * c * c) * a * a * a * a / 24 +
                    (61 - 58 * t + t * t + 600 * c - 330 * dMuSquared) * a * a * a * a * a * a / 720));

            // The hemisphere letter in sUtmZone and this offset both follow the latitude sign, and
            // agree except at exactly 0, which is "N" with no offset.
            if (dLat < 0.0) {
                UTMNorthing += 10000000.0; // 10000000 meter offset for souther the equator
            }

            // Always returns 0; the result carries no error state.
            return 0;
        }

        /// <summary>
        /// IUTM2LatLon.
        /// </summary>
        /// <param name="UTMNorthing">set value.</param>
        /// <param name="UTMEasting">set value.</param>
        /// <param name="sUTMZoneNs">set value.</param>
        /// <param name="dLat">set value.</param>
        /// <param name="dLon">set value.</param>
        /// <returns>A int.</returns>
        public static int IUTM2LatLon(double UTMNorthing, double UTMEasting, string sUTMZoneNs, ref double dLat, ref double dLon) {
            // Rejected up front because parseUtmZoneNS indexes the last character and would throw
            // IndexOutOfRange on an empty string.
            if (string.IsNullOrWhiteSpace(sUTMZoneNs)) {
                throw new ArgumentException("'sUTMZoneNs' cannot be null or whitespace.", nameof(sUTMZoneNs));
            }
            try {
                parseUtmZoneNS(sUTMZoneNs, out int utmZone, out char nsChar);

                return IUTM2LatLon(UTMNorthing, UTMEasting, utmZone, nsChar.ToString(), ref dLat, ref dLon);
            } catch (FormatException e) {
                string err = "Failed to convert UTM data to Lat/Lon" + Environment.NewLine +
                             "current UTM zone : " + sUTMZoneNs;
                showWrongUtmZone(err);
                Telemetry.TrackException(new FormatException(err + e.Message));
                return 0;
            }
        }

        // Kept apart so that the conversion loads where WPF's PresentationFramework does not (Mono).
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void showWrongUtmZone(string err) => MessageBox.Show(err, "Wrong UTM zone");

        private static void parseUtmZoneNS(string UTMZoneNS, out int utmZone, out char utmNS) {
            // The last character is taken as the hemisphere without checking it; anything other
            // than "N" is later treated as south.
            utmNS = UTMZoneNS[UTMZoneNS.Length - 1];
            string utmNum = UTMZoneNS.Substring(0, UTMZoneNS.Length - 1);
            // For example, "14N" gives zone 14 and 'N'. A zone part such as "N" alone (empty
            // number) makes Convert.ToInt32 throw FormatException.
            utmZone = Convert.ToInt32(utmNum);
        }

        /// <summary>
        /// UTM2Lat/Lon conversion using eq. 8-16 thru 8-25
        /// from USGS, Bulletin 1532, 2nd printing 1984.
        /// </summary>
        /// <param name="UTMNorthing"> UTM North Meters </param>
        /// <param name="UTMEasting"> UTM East  Meters </param>
        /// <param name="UTMZone"> Zone number 1-60 </param>
        /// <param name="UTMNS">"N" or "S". </param>
        /// <param name="dLat"> Process Latitude Degrees</param>
        /// <param name="dLon"> Process Longitude Degrees</param>
        /// <returns>An int.</returns>
        public static int IUTM2LatLon(double UTMNorthing, double UTMEasting, int UTMZone, string UTMNS, ref double dLat, ref double dLon) {
            // The comparison is case sensitive, so "n" or any other text is handled as southern.
            bool isNorthHemisphere = (UTMNS == "N");

            // e1 = (1-sqrt(1-e²))/(1+sqrt(1-e²)), used in the footpoint latitude series below.
            double eToCurlyEsq = (1.0 - Math.Sqrt(1.0 - eccSquared)) / (1.0 + Math.Sqrt(1.0 - eccSquared));

            double dUTMEasting = UTMEasting - 500000.0; // Remove 500, 000 meter offset for longitude
            double dUTMNorthing = UTMNorthing;
            if (!isNorthHemisphere) {
                dUTMNorthing -= 10000000.0; // offset for southern hemisphere
            }

            // For example, zone 14 gives 13*6-180+3 = -99 degrees, the same result as
            // DSet_CentralMeridian_from_UtmZone.
            double zoneCM = (UTMZone - 1) * 6 - 180 + 3; // +3 puts origin in middle of zone
            double dsqSecondEccentricity = eccSquared / (1 - eccSquared);
            // Rectifying latitude (mu) in radians: the northing divided by the scale factor and by
            // the meridian arc length per radian.
            double dNNF = dUTMNorthing / dScaleFactor / (dEquatorialRadius * (1 - eccSquared / 4 -
                    3 * eccSquared * eccSquared / 64 - 5 * eccSquared * eccSquared * eccSquared / 256));

            // Footpoint latitude: the latitude whose meridian arc equals the northing. The next
            // terms are all evaluated at it.
            double dFootpR = dNNF + (3 * eToCurlyEsq / 2 - 27 * eToCurlyEsq * eToCurlyEsq * eToCurlyEsq / 32) * Math.Sin(2 * dNNF) +
                            (21 * eToCurlyEsq * eToCurlyEsq / 16 - 55 * eToCurlyEsq * eToCurlyEsq * eToCurlyEsq * eToCurlyEsq / 32) * Math.Sin(4 * dNNF) +
                            (151 * eToCurlyEsq * eToCurlyEsq * eToCurlyEsq / 96) * Math.Sin(6 * dNNF);

            double dValueC = dEquatorialRadius / Math.Sqrt(1.0 - eccSquared * Math.Sin(dFootpR) * Math.Sin(dFootpR));

            double dValueX = Math.Tan(dFootpR) * Math.Tan(dFootpR);

            double dValueC1 = dsqSecondEccentricity * Math.Cos(dFootpR) * Math.Cos(dFootpR);

            double dValueR1 = dEquatorialRadius * (1 - eccSquared) / Math.Pow(1 - eccSquared * Math.Sin(dFootpR) * Math.Sin(dFootpR), 1.5);

            // D is the easting, without its false origin, over the scaled prime-vertical radius.
            // The series below are powers of D.
            double dValueD = dUTMEasting / (dValueC * dScaleFactor);

            dLat = dFootpR - (dValueC * Math.Tan(dFootpR) / dValueR1) *
                    (dValueD * dValueD / 2 - (5 + 3 * dValueX + 10 * dValueC1 - 4 * dValueC1 * dValueC1 - 9 * dsqSecondEccentricity) * dValueD * dValueD * dValueD * dValueD / 24 +
                    (61 + 90 * dValueX + 298 * dValueC1 + 45 * dValueX * dValueX - 252 * dsqSecondEccentricity - 3 * dValueC1 * dValueC1) * dValueD * dValueD * dValueD * dValueD * dValueD * dValueD / 720);
            // Converted to degrees only here; the series above works in radians.
            dLat *= dCvtRad2Deg;

            dLon = (dValueD - (1 + 2 * dValueX + dValueC1) * dValueD * dValueD * dValueD / 6 + (5 - 2 * dValueC1 + 28 * dValueX - 3 * dValueC1 * dValueC1 +
                        8 * dsqSecondEccentricity + 24 * dValueX * dValueX) * dValueD * dValueD * dValueD * dValueD * dValueD / 120) / Math.Cos(dFootpR);

            // The series gives the offset from the zone's central meridian; adding zoneCM gives
            // the absolute longitude, which is not wrapped back into -180..180.
            dLon = zoneCM + dLon * dCvtRad2Deg;

            // Always 0, like ILatLon2UTM.
            return 0;
        }

        /// <summary>
        /// SetUtmZone.
        /// </summary>
        /// <param name="dLat">set value.</param>
        /// <param name="dLon">set value.</param>
        /// <returns>A string.</returns>
        public static string SSetUtmZone(double dLat, double dLon) {
            string sZone = string.Empty;
            // Latitude exactly 0 gives "N", the same as sUtmLetterNS.
            sZone = Convert.ToString(IGetUtmZone(dLat, dLon)) + ((dLat < 0) ? "S" : "N");

            return sZone;
        }

        /// <summary>
        /// determines UTMZone based upon longitude of pt passed in.
        /// then calculates and assigns central meridian for UTMZone.
        /// </summary>
        /// <param name="dLon">pass in pt.X</param>
        /// <param name="dpCentralMeridian">out value of central meridian</param>
        /// <returns> true </returns>
        public static bool BSet_CentralMeridian(double dLon, ref double dpCentralMeridian) {
            // The zone is computed only so the shared helper can be reused, and is then dropped.
            int iUtmZone = 0;
            BSet_CentralMeridian_and_UtmZone(dLon, ref dpCentralMeridian, ref iUtmZone);

            return true;
        }

        /// <summary>
        /// determines UTMZone based upon longitude of pt passed in.
        /// then calculates and assigns central meridian for UTMZone.
        /// </summary>
        /// <param name="dLongitude">pass in pt.X</param>
        /// <param name="dCentralMeridian">out value of central meridian</param>
        /// <param name="ipUtmZone">set value.</param>
        /// <returns> true </returns>
        public static bool BSet_CentralMeridian_and_UtmZone(double dLongitude, ref double dCentralMeridian, ref int ipUtmZone) {
            // Latitude 0 is passed, so the Norway and Svalbard exceptions never apply here; the
            // zone depends on longitude alone.
            ipUtmZone = IGetUtmZone(0.0, dLongitude);
            dCentralMeridian = DSet_CentralMeridian_from_UtmZone(ipUtmZone);

            return true;
        }

        /// <summary>
        /// calculates central meridian from zone number.
        /// </summary>
        /// <param name="iZoneNum">integer value for UTM zone</param>
        /// <returns> double value of central meridian </returns>
        public static double DSet_CentralMeridian_from_UtmZone(int iZoneNum) {
            // Equal to 6*zone - 183, the middle of the zone. For example, zone 1 gives -177 and
            // zone 60 gives 177.
            return ((183 - 6 * iZoneNum) * -1);
        }

        /// <summary>
        /// Get UTM zone number (0 to 60) determined by Longitude and latitude,
        /// including the special zones of western Norway and Svalbard.
        /// </summary>
        /// <param name="dLat">The latitude.</param>
        /// <param name="dLon">The longitude.</param>
        /// <returns> the UTM zone number, or 0 if an error occurs </returns>
        public static int IGetUtmZone(double dLat, double dLon) {
            // Out-of-range longitudes give 0, which is not a valid zone; callers that pass it on
            // get a central meridian of -183.
            if (dLon < -180.0 || dLon > 180.0) {
                return 0;
            }

            // Truncation toward zero is floor here because 180+dLon is at least 0. Longitude
            // exactly 180 is the eastern edge of zone 60.
            int iUTMZone = (int)((180.0 + dLon) / 6.0 + 1.0); // the zone number between 0 and 60.
            if (iUTMZone > 60) iUTMZone = 60;

            // This is the special class for UTM zone 32N that includes western Norway.
            if ((dLat >= 56.0) && (dLat < 64.0)) {
                if ((dLon >= 3.0) && (dLon < 12.0)) {
                    iUTMZone = 32;
                }
            } else if ((dLat >= 72.0) && (dLat < 84.0)) {
                // UTM zone 31-36N surrounds Svalbard...
                if ((dLon >= 0.0) && (dLon < 9.0)) {
                    iUTMZone = 31;
                } else if ((dLon >= 9.0) && (dLon < 21.0)) {
                    iUTMZone = 33;
                } else if ((dLon >= 21.0) && (dLon < 33.0)) {
                    iUTMZone = 35;
                } else if ((dLon >= 33.0) && (dLon < 42.0)) {
                    iUTMZone = 37;
                }
            }

            return iUTMZone;
        }

        private string sUtmLetterNS(double dLat) {
            return dLat >= 0 ? "N" : "S";
        }

        /// <summary>
        /// concatenate UTM letter - based upon latitude using USNG input.
        /// </summary>
        /// <param name="Lat">The latitude.</param>
        /// <returns> the letter "C," "D," or "X" depending on the latitude range </returns>
        private string sUtmLetterActual(double Lat) {
            char utmLetterC = 'Z';
            // Band X covers 72..84 with 84 included. Any latitude outside -80..84 leaves 'Z' as
            // the result.
            if ((Lat <= 84.0) && (Lat >= 72.0)) {
                // return X
                utmLetterC = 'X';
            } else if ((Lat < 72.0) && (Lat >= 64.0)) {
                // return W
                utmLetterC = 'W';
            } else if ((Lat < 64.0) && (Lat >= 56.0)) {
                // return V
                utmLetterC = 'V';
            } else if ((Lat < 56.0) && (Lat >= 48.0)) {
                // return U
                utmLetterC = 'U';
            } else if ((Lat < 48.0) && (Lat >= 40.0)) {
                // return T
                utmLetterC = 'T';
            } else if ((Lat < 40.0) && (Lat >= 32.0)) {
                // return S
                utmLetterC = 'S';
            } else if ((Lat < 32.0) && (Lat >= 24.0)) {
                // return R
                utmLetterC = 'R';
            } else if ((Lat < 24.0) && (Lat >= 16.0)) {
                // return Q
                utmLetterC = 'Q';
            } else if ((Lat < 16.0) && (Lat >= 8.0)) {
                // return P
                utmLetterC = 'P';
            } else if ((Lat < 8.0) && (Lat >= 0.0)) {
                // return N
                utmLetterC = 'N';
            } else if ((Lat < 0.0) && (Lat >= -8.0)) {
                // return M
                utmLetterC = 'M';
            } else if ((Lat < -8.0) && (Lat >= -16.0)) {
                // return L
                utmLetterC = 'L';
            } else if ((Lat < -16.0) && (Lat >= -24.0)) {
                // return K
                utmLetterC = 'K';
            } else if ((Lat < -24.0) && (Lat >= -32.0)) {
                // return J
                utmLetterC = 'J';
            } else if ((Lat < -32.0) && (Lat >= -40.0)) {
                // return H
                utmLetterC = 'H';
            } else if ((Lat < -40.0) && (Lat >= -48.0)) {
                // return G
                utmLetterC = 'G';
            } else if ((Lat < -48.0) && (Lat >= -56.0)) {
                // return F
                utmLetterC = 'F';
            } else if ((Lat < -56.0) && (Lat >= -64.0)) {
                // return E
                utmLetterC = 'E';
            } else if ((Lat < -64.0) && (Lat >= -72.0)) {
                // return D
                utmLetterC = 'D';
            } else if ((Lat < -72.0) && (Lat >= -80.0)) {
                // return C
                utmLetterC = 'C';
            }

            return utmLetterC.ToString();
        }

        /// <summary>
        /// Gets the UTM zone number (1 to 60) of a given coordinates
        /// In order to find out in which zone of the UTM system the location with longitude 37.5
        /// East lies, the geographic longitude is divided by 6. The result (6.25) is rounded down
        /// to the nearest integer (6). This result is termed the longitude zone number.
        /// In Africa and Europe, add 1
        /// </summary>
        /// <param name="llPoint">geographic coordinates in (longitude, latitude) order</param>
        /// <returns>the UTM zone number or zero if it fails</returns>
        public static int GetUtmZone(Point llPoint) {
            // Point holds longitude in X and latitude in Y, so the arguments are swapped here.
            return IGetUtmZone(llPoint.Y, llPoint.X);
        }

        /// <summary>
        /// Gets the UTM zone number (1 to 60) of a given coordinates
        /// In order to find out in which zone of the UTM system the location with longitude 37.5
        /// East lies, the geographic longitude is divided by 6. The result (6.25) is rounded down
        /// to the nearest integer (6). This result is termed the longitude zone number.
        /// In Africa and Europe, add 1
        /// </summary>
        /// <param name="lat_Y">The geographic latitude (Y component)</param>
        /// <param name="lon_X">The geographic longitude (X component)</param>
        /// <returns>the UTM zone number</returns>
        public static int GetUtmZone(double lat_Y, double lon_X) {
            return IGetUtmZone(lat_Y, lon_X);
        }

        /// <summary>
        /// Gets the UTM zone (1-60) and the designation of North (N) or South (S) of the equator
        /// for a given geographic coordinat
        /// </summary>
        /// <param name="llPoint">geographic coordinates in (longitude, latitude) order</param>
        /// <returns>the UTM zone and N or S for north or south hemisphere</returns>
        public static Tuple<int, string> GetUtmZoneWithNS(Point llPoint) {
            return GetUtmZoneWithNS(llPoint.Y, llPoint.X);
        }

        /// <summary>
        /// Gets the UTM zone (1-60) and the designation of North (N) or South (S) of the equator
        /// for a given geographic coordinat
        /// </summary>
        /// <param name="lat_Y">The geographic latitude (Y component)</param>
        /// <param name="lon_X">The geographic longitude (X component)</param>
        /// <returns>the UTM zone and N or S for north or south hemisphere</returns>
        public static Tuple<int, string> GetUtmZoneWithNS(double lat_Y, double lon_X) {
            string utmNS = (lat_Y >= 0) ? "N" : "S";
            return Tuple.Create(GetUtmZone(lat_Y, lon_X), utmNS);
        }

        /// <summary>
        /// Gets the designator of northern ("N") or southern ("S") hemisphere for a given geographic coordinate.
        /// </summary>
        /// <param name="llPoint">geographic coordinates in (longitude, latitude) order</param>
        /// <returns>the UTM N/S designator</returns>
        public static string GetUtmNS(Point llPoint) {
            // Only the latitude matters; the 0 passed for longitude is ignored.
            return GetUtmNS(llPoint.Y, 0);
        }

        /// <summary>
        /// Gets the designator of northern ("N") or southern ("S") hemisphere for a given geographic coordinate.
        /// </summary>
        /// <param name="latitude">latitude in degrees</param>
        /// <param name="longitude">longitude is ignored</param>
        /// <returns>the UTM N/S designator</returns>
        public static string GetUtmNS(double latitude, double longitude = 0) {
            return (latitude >= 0) ? "N" : "S";
        }

        /// <summary>
        /// Converts the leaf Lat/Long representation of the coordinates into the Universal
        /// Transverse Mercator (UTM) representation expressed in meters.
        /// </summary>
        /// <param name="llPoint"> The latitude/longitude point. </param>
        /// <returns> The x/y representation expressed in meters. </returns>
        public static Point ConvertLlToUtm(Point llPoint) {
            return ConvertLlToUtm(llPoint.Y, llPoint.X);
        }

        /// <summary>
        /// Converts a geographic geographic coordinate (lat, lon) to UTM
        /// where the UTM zone is system determined
        /// </summary>
        /// <param name="lat_Y">The geographic latitude (Y component)</param>
        /// <param name="lon_X">The geographic longitude (X component)</param>
        /// <returns>the UTM coordinate corresponding to the geographic coordinate</returns>
        public static Point ConvertLlToUtm(double lat_Y, double lon_X) {
            int utmZone = IGetUtmZone(lat_Y, lon_X);

            // An invalid longitude gives zone 0. The inner call then treats 0 as "not given" and
            // computes the zone again from the normalized longitude.
            return ConvertLlToUtm(lat_Y, lon_X, utmZone);
        }

        /// <summary>
        /// Converts the leaf Lat/Long representation of the coordinates into the Universal
        /// Transverse Mercator (UTM) representation expressed in meters.
        /// </summary>
        /// <param name="llPoint"> The latitude/longitude point. </param>
        /// <param name="utmZone"> The utm zone. </param>
        /// <param name="utmNS"> The utm ns. </param>
        /// <returns> The x/y representation expressed in meters. </returns>
        public static Point ConvertLlToUtm(Point llPoint, int utmZone, string utmNS = "") {
            return ConvertLlToUtm(llPoint.Y, llPoint.X, utmZone, utmNS);
        }

        /// <summary>
        /// Converts the leaf Lat/Long representation of the coordinates into the Universal
        /// Transverse Mercator (UTM) representation expressed in meters.
        /// </summary>
        /// <param name="lat_Y">The latitude/longitude y.</param>
        /// <param name="lon_X">The latitude/longitude x.</param>
        /// <param name="utmZone">The utm zone.</param>
        /// <param name="utmNS">The utm ns.</param>
        /// <returns> The x/y representation expressed in meters. </returns>
        public static Point ConvertLlToUtm(double lat_Y, double lon_X, int utmZone, string utmNS = "") {
            // utmNS is not used; the hemisphere offset always follows the latitude sign.
            ConvertLlToUtm(lat_Y, lon_X, out double utmX, out double utmY, utmZone);
            return new Point(utmX, utmY);
        }

        /// <summary>
        /// Converts geographic coordinates (pt.X, pt.Y) to UTM.
        /// </summary>
        /// <param name="utmZone">The zone.</param>
        /// <returns> A UTM point with .X set to easting and .Y set to northing. </returns>
        /// <param name="llPoints">The list of lat/long points.</param>
        public static List<Point> ConvertArrayLlToUtm(IList<Point> llPoints, int utmZone) {
            // A null or empty list returns null, not an empty list; callers must check for it.
            if (llPoints != null && llPoints.Count > 0) {
                List<Point> UTMList = new List<Point>(llPoints.Count);

                for (int i = 0; i < llPoints.Count; i++) {
                    ConvertLlToUtm(llPoints[i].Y, llPoints[i].X, out double UTMEasting, out double UTMNorthing, utmZone);

                    UTMList.Add(new Point(UTMEasting, UTMNorthing));
                }

                return UTMList;
            }

            return null;
        }

        /// <summary>
        /// Gets geographic coordinates from UTM and UTM zone data.
        /// </summary>
        /// <param name="utmPoint"> The UTM point. </param>
        /// <param name="utmZoneNs"> The utm zone '#[N/S]'. </param>
        /// <returns> A geographic coordinates with .X set to longitude and .Y set to latitude. </returns>
        public static Point ConvertUtmToLl(Point utmPoint, string utmZoneNs) {
            double latitude = 0.0;
            double longitude = 0.0;

            // If the zone text is malformed, the error is reported inside IUTM2LatLon and (0,0) is
            // returned.
            IUTM2LatLon(utmPoint.Y, utmPoint.X, utmZoneNs, ref latitude, ref longitude);

            return new Point(longitude, latitude);
        }

        /// <summary>
        /// Gets geographic coordinates from UTM and UTM zone data.
        /// </summary>
        /// <param name="utmX"> The UTM Easting X coordinate. </param>
        /// <param name="utmY"> The UTM Northing Y coordinate. </param>
        /// <param name="utmZone"> The utm zone. </param>
        /// <param name="utmNS"> The utm Northing or Southing 'N' or 'S'. </param>
        /// <returns> A geographic coordinates with .X set to longitude and .Y set to latitude. </returns>
        public static Point ConvertUtmToLl(double utmX, double utmY, int utmZone, string utmNS) {
            double latitude = 0.0;
            double longitude = 0.0;

            IUTM2LatLon(utmY, utmX, utmZone, utmNS, ref latitude, ref longitude);

            return new Point(longitude, latitude);
        }

        /// <summary>
        /// Gets geographic coordinates from UTM and UTM zone data.
        /// </summary>
        /// <param name="utmPoint"> The UTM point. </param>
        /// <param name="utmZone"> The utm zone. </param>
        /// <param name="utmNS"> The utm ns. </param>
        /// <returns> A geographic coordinates with .X set to longitude and .Y set to latitude. </returns>
        public static Point ConvertUtmToLl(Point utmPoint, int utmZone, string utmNS) {
            // Only null or blank text is rejected; any other string except "N" means south.
            if (string.IsNullOrWhiteSpace(utmNS)) {
                throw new ArgumentException("'utmNS' cannot be null or whitespace.", nameof(utmNS));
            }

            double latitude = 0.0;
            double longitude = 0.0;

            IUTM2LatLon(utmPoint.Y, utmPoint.X, utmZone, utmNS, ref latitude, ref longitude);

            return new Point(longitude, latitude);
        }

        /// <summary>
        /// Gets geographic coordinates from UTM and UTM zone data.
        /// </summary>
        /// <param name="utmPoint"> The UTM point. </param>
        /// <param name="utmZoneNs"> The utm zone and northern hemisphere indicator '#[N/S]'. </param>
        /// <returns> A geographic coordinates with .X set to longitude and .Y set to latitude. </returns>
        public static XYZPoint ConvertUtmToLl(XYZPoint utmPoint, string utmZoneNs) {
            double latitude = 0.0;
            double longitude = 0.0;

            IUTM2LatLon(utmPoint.Y, utmPoint.X, utmZoneNs, ref latitude, ref longitude);

            // Z is copied through without change; only X and Y are converted.
            return new XYZPoint(longitude, latitude, utmPoint.Z);
        }

        /// <summary>
        /// Gets geographic coordinates from UTM and UTM zone data.
        /// </summary>
        /// <param name="utmPoint"> The UTM point. </param>
        /// <param name="utmZone"> The utm zone. </param>
        /// <param name="utmNS"> The utm ns. </param>
        /// <returns> A geographic coordinates with .X set to longitude and .Y set to latitude. </returns>
        public static Point ConvertUtmToLl(XYZPoint utmPoint, int utmZone, string utmNS) {
            double lat = 0.0;
            double lon = 0.0;

            IUTM2LatLon(utmPoint.Y, utmPoint.X, utmZone, utmNS, ref lat, ref lon);

            return new Point(lon, lat);
        }

        /// <summary>
        /// Gets geographic coordinates from UTM and UTM zone data.
        /// </summary>
        /// <param name="array"> The array of UTM points (UTM X, and UTM North/South in .X on points). </param>
        /// <param name="utmZone"> The zone. </param>
        /// <param name="utmNs"> The Northern/Southern hemisphere indicator - 'N' or 'S'. </param>
        /// <returns> List of geographic coordinates with .X set to longitude and .Y set to latitude. </returns>
        public static List<Point> ConvertUtmToLl(IEnumerable<Point> array, int utmZone, string utmNs) {
            if (array == null) {
                throw new ArgumentNullException(nameof(array));
            }

            // Checked once here so that each point does not need its own check.
            if (string.IsNullOrEmpty(utmNs)) {
                throw new ArgumentException("'utmNs' cannot be null or empty.", nameof(utmNs));
            }

            List<Point> llArray = new List<Point>();
            foreach (Point p in array) {
                llArray.Add(ConvertUtmToLl(p, utmZone, utmNs));
            }

            return llArray;
        }

        /// <summary>
        /// Gets geographic coordinates from UTM points and a UTM zone text.
        /// </summary>
        /// <param name="array"> The array. </param>
        /// <param name="utmZoneNS"> The UTM zone NS. </param>
        /// <returns> A List&lt;Point&gt; </returns>
        public static List<Point> ConvertUtmToLl(IEnumerable<Point> array, string utmZoneNS) {
            if (string.IsNullOrEmpty(utmZoneNS)) {
                throw new ArgumentException("'utmZoneNS' cannot be null or empty.", nameof(utmZoneNS));
            }

            // Unlike the string-based single-point overload, a malformed zone here throws
            // FormatException to the caller instead of showing a message.
            parseUtmZoneNS(utmZoneNS, out int utmZone, out char utmNS);

            return ConvertUtmToLl(array, utmZone, utmNS.ToString());
        }

        /// <summary>
        /// Gets the WGS84 Utm SRID from the utm zone and hemisphere.
        /// </summary>
        /// <param name="zone"> The UTM zone. </param>
        /// <param name="hemisphere"> The hemisphere as: "N" or "S". </param>
        /// <returns> An int. </returns>
        public static int GetWGS84UtmSRID(int zone, string hemisphere) {
            // The UTM code base is 32600 + zone for the north and 32700 + zone for the south. For
            // example, zone 14 S gives 32714.
            const int wgs84Utm = 32600;
            const int wgs84UtmSouth = 32700;
            int srid;

            // The match is case sensitive and exact; "n", "North" or null throws.
            if (hemisphere?.CompareTo("N") == 0) {
                srid = wgs84Utm + zone;
            } else if (hemisphere?.CompareTo("S") == 0) {
                srid = wgs84UtmSouth + zone;
            } else {
                throw new ArgumentException(Translation._("The hemisphere: '{0}' is not recognized.", hemisphere));
            }

            return srid;
        }

        /// <summary>
        /// Gets the utm zone number from SRID. Returns -1 if SRID is not valid.
        /// </summary>
        /// <param name="srid"> The SRID. </param>
        /// <returns> An int. </returns>
        public static int GetUtmZoneFromSRID(SRIDCode srid) {
            return GetUtmZoneFromSRID((int)srid);
        }

        /// <summary>
        /// Gets the utm zone number from SRID. Returns -1 if SRID is not valid.
        /// </summary>
        /// <param name="srid"> The SRID. </param>
        /// <returns> An int. </returns>
        public static int GetUtmZoneFromSRID(int srid) {
            int utmZone;

            // The range 32601..32760 accepts the north and south blocks. It also accepts
            // 32661..32700, which give zones 61..99 or 0.
            if (srid > 32600 && srid <= 32760) {
                // Takes the last two digits. For example, 32714 gives 14.
                utmZone = srid - (100 * (int)Math.Floor(srid / 100.0));
            } else {
                utmZone = -1;
            }

            return utmZone;
        }

        /// <summary>
        /// Gets the Northern/Southern hemisphere indicator from SRID.
        /// </summary>
        /// <param name="srid"> The srid. </param>
        /// <returns> An "N" for Northern or 'S' for Southern hemisphere. </returns>
        public static string GetUtmNSFromSRID(SRIDCode srid) {
            return GetUtmNSFromSRID((int)srid);
        }

        /// <summary>
        /// Gets the Northern/Southern hemisphere indicator from SRID.
        /// </summary>
        /// <param name="srid"> The srid. </param>
        /// <returns> An "N" for Northern or 'S' for Southern hemisphere. </returns>
        public static string GetUtmNSFromSRID(int srid) {
            string result;

            if (srid > 32600 && srid <= 32760) {
                if (srid >= 32700) {
                    result = "S";
                } else {
                    result = "N";
                }
            } else {
                // An invalid SRID returns a message string instead of "N" or "S", so callers
                // comparing against "N" treat it as south.
                result = "The srid: '" + srid + "' is not valid.";
            }

            return result;
        }

        /// <summary>
        /// Parses the UTM zone as text to the zone and NS char.
        /// </summary>
        /// <param name="utmZoneNs"> The UTM zone and NS. </param>
        /// <param name="utmNs"> [OUT] The Northern/Southern hemisphere indicator ("N" or "S"). </param>
        /// <returns> returns the utm zone number </returns>
        public static int ParseUtmZoneNs(string utmZoneNs, out string utmNs) {
            utmNs = null;
            int utmZone;
            if (string.IsNullOrEmpty(utmZoneNs)) {
                utmZone = 0;
            } else {
                // Any final letter other than N or n, including a digit, is treated as "S"; the
                // last character is always removed before parsing.
                if (utmZoneNs.EndsWith("N", StringComparison.InvariantCultureIgnoreCase)) {
                    utmNs = "N";
                } else {
                    utmNs = "S";
                }

                // If parsing fails, utmZone is 0, and empty input also gives 0 with utmNs null.
                int.TryParse(utmZoneNs.Substring(0, utmZoneNs.Length - 1), out utmZone);
            }

            return utmZone;
        }

        /// <summary>
        /// Gets a value indicating whether [is utm zone].
        /// </summary>
        /// <value> <c>true</c> if [is utm zone]; otherwise, <c>false</c>. </value>
        public static bool IsUtmZone(int utmZone) {
            // Relational pattern: true only for 1 through 60 inclusive.
            return utmZone is >= 1 and <= 60;
        }
    }
}
