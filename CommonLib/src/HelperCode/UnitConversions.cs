/*
 * Stateless static helpers for planar geometry on WPF points, angle and slope conversions, and
 * conversion between decimal degrees and several latitude/longitude text and packed formats. Every
 * method works only on its arguments. Some chain through each other: RotatePointAroundOrigin uses
 * Deg2Rad, and Ratio2Degrees runs Ratio2Radians and then Rad2Deg. The obsolete members simply
 * forward to AngleCalcs, CoordsConvert or GeoCalcs. GetCardinalMark looks its compass labels up
 * through the gettext `_` translation function.
 */
using CommonLib.Models;
using NGettext.Wpf;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using static NGettext.Wpf.Translation;

namespace CommonLib.HelperCode
{
    public class UnitConversions
    {
        /// <summary>
        /// Gets the Euclidean distance as the square root of DistanceSquared, so (0,0) to (3,4)
        /// gives sqrt(25) = 5.
        /// </summary>
        public static double Distance(Point point1, Point point2)
        {
            return Math.Sqrt(DistanceSquared(point1, point2));
        }

        /// <summary>
        /// Comparing squared distances orders points the same way as comparing distances, and it
        /// needs no square root.
        /// </summary>
        public static double DistanceSquared(Point point1, Point point2)
        {
            return (point1.X - point2.X) * (point1.X - point2.X) + (point1.Y - point2.Y) * (point1.Y - point2.Y);
        }

        /// <summary>
        /// Reads only indexes 0 and 1 of each array, as X and Y. Any further elements are ignored,
        /// and shorter arrays throw.
        /// </summary>
        public static double DistanceSquared(double[] pointA, double[] pointB)
        {
            double dX = pointA[0] - pointB[0];
            double dY = pointA[1] - pointB[1];

            return dX * dX + dY * dY;
        }

        public static double DistanceSquared(double x1, double y1, double x2, double y2)
        {
            double dX = x2 - x1;
            double dY = y2 - y1;

            return dX * dX + dY * dY;
        }

        /// <summary>
        /// Maps a bearing in degrees to one of 32 translated compass-point labels. Each label
        /// covers an 11.25-degree band. North appears twice, split across 0 and 360.
        /// </summary>
        public static string GetCardinalMark(double degrees)
        {
            // The table is rebuilt and the labels are translated again on every call. Neighbouring
            // ranges share their boundary value (5.62 lies in both the first and second range), so
            // a boundary bearing takes whichever matching entry the enumeration yields first.
            var cardinalDirections = new Dictionary<Tuple<double, double>, string>
            {
                { new Tuple<double, double>(0.00, 5.62), _("North") },
                { new Tuple<double, double>(5.62, 16.87), _("North by east") },
                { new Tuple<double, double>(16.87, 28.12), _("North-northeast") },
                { new Tuple<double, double>(28.12, 39.37), _("Northeast by north") },
                { new Tuple<double, double>(39.37, 50.62), _("Northeast") },
                { new Tuple<double, double>(50.62, 61.87), _("Northeast by east") },
                { new Tuple<double, double>(61.87, 73.12), _("East-northeast") },
                { new Tuple<double, double>(73.12, 84.37), _("East by north") },
                { new Tuple<double, double>(84.37, 95.62), _("East") },
                { new Tuple<double, double>(95.62, 106.87), _("East by south") },
                { new Tuple<double, double>(106.87, 118.12), _("East-southeast") },
                { new Tuple<double, double>(118.12, 129.37), _("Southeast by east") },
                { new Tuple<double, double>(129.37, 140.62), _("Southeast") },
                { new Tuple<double, double>(140.62, 151.87), _("Southeast by south") },
                { new Tuple<double, double>(151.87, 163.12), _("South-southeast") },
                { new Tuple<double, double>(163.12, 174.37), _("South by east") },
                { new Tuple<double, double>(174.37, 185.62), _("South") },
                { new Tuple<double, double>(185.62, 196.87), _("South by west") },
                { new Tuple<double, double>(196.87, 208.12), _("South-southwest") },
                { new Tuple<double, double>(208.12, 219.37), _("Southwest by south") },
                { new Tuple<double, double>(219.37, 230.62), _("Southwest") },
                { new Tuple<double, double>(230.62, 241.87), _("Southwest by west") },
                { new Tuple<double, double>(241.87, 253.12), _("West-southwest") },
                { new Tuple<double, double>(253.12, 264.37), _("West by south") },
                { new Tuple<double, double>(264.37, 275.62), _("West") },
                { new Tuple<double, double>(275.62, 286.87), _("West by north") },
                { new Tuple<double, double>(286.87, 298.12), _("West-northwest") },
                { new Tuple<double, double>(298.12, 309.37), _("Northwest by west") },
                { new Tuple<double, double>(309.37, 320.62), _("Northwest") },
                { new Tuple<double, double>(320.62, 331.87), _("Northwest by north") },
                { new Tuple<double, double>(331.87, 343.12), _("North-northwest") },
                { new Tuple<double, double>(343.12, 354.37), _("North by west") },
                { new Tuple<double, double>(354.37, 360.00), _("North") }
            };

            // Brings the bearing into [0, 360): -90 becomes 270, and 725 becomes 5, which falls in
            // the first North band.
            while (degrees < 0)
            {
                degrees += 360;
            }

            while (degrees >= 360)
            {
                degrees -= 360;
            }

            // After the loops above, every finite bearing lies inside some range. NaN fails every
            // comparison, so it matches nothing.
            var foundDirection = cardinalDirections.Where(kvp => degrees >= kvp.Key.Item1 && degrees <= kvp.Key.Item2).FirstOrDefault();
            // When nothing matches, FirstOrDefault returns a default KeyValuePair whose Key is
            // null. The caller then gets an empty string instead of a label.
            if (foundDirection.Key == null)
            {
                return string.Empty;
            }


            return foundDirection.Value;
        }

        [Obsolete("Moved to angleCalcs")]
        public static double AngleAdd(double originalAngle, double degreesToAdd)
        {
            return AngleCalcs.AngleAdd(originalAngle, degreesToAdd);
        }

        /// <summary>
        /// Rotates about (0,0) using x' = x cos a + y sin a and y' = -x sin a + y cos a. For angle
        /// 90, the point (1,0) becomes about (0,-1).
        /// </summary>
        public static Point RotatePointAroundOrigin(double angle, Point pointToRotate)
        {
            double angleInRadians = Deg2Rad(angle);
            double x2 = (pointToRotate.X * Math.Cos(angleInRadians)) + (pointToRotate.Y * Math.Sin(angleInRadians));
            double y2 = (-1 * pointToRotate.X * Math.Sin(angleInRadians)) + (pointToRotate.Y * Math.Cos(angleInRadians));

            return new Point(x2, y2);
        }

        /// <summary>
        /// Tests whether every point lies on the line through points 0 and 1 by comparing slopes
        /// measured from point 0. Lists of zero, one or two points count as collinear.
        /// </summary>
        public static bool PointsAreCollinear(List<Point<int>> points)
        {
            if (points.Count <= 2)
            {
                return true;
            }

            // The casts to double keep the slope from being truncated by integer division: for
            // (0,0) and (2,1) the slope is 0.5, not 0. Vertical pairs get +infinity so that they
            // compare equal to each other.
            double lastSlope;

            //Initial slope that is compared for the rest of the points
            lastSlope = points[0].X == points[1].X ? Double.PositiveInfinity : (double)(points[0].Y - points[1].Y) / (double)(points[0].X - points[1].X);

            // Walks from the last point down to index 2. The first slope that differs exactly from
            // the reference slope returns false; for example, (0,0), (1,2), (2,4) all give 2, so
            // the result is true.
            for (int i = points.Count - 1; i >= 2; i--)
            {
                var thisSlope = points[0].X == points[i].X ? Double.PositiveInfinity : (double)(points[0].Y - points[i].Y) / (double)(points[0].X - points[i].X);
                if (thisSlope != lastSlope)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Same slope test as the integer overload, on double coordinates. Here equality is exact,
        /// so values that differ only by rounding count as not collinear.
        /// </summary>
        public static bool PointsAreCollinear(List<Point> points)
        {
            if (points.Count <= 2)
            {
                return true;
            }

            double lastSlope;

            //Initial slope that is compared for the rest of the points
            lastSlope = points[0].X == points[1].X ? Double.PositiveInfinity : (points[0].Y - points[1].Y) / (points[0].X - points[1].X);

            for (int i = points.Count - 1; i >= 2; i--)
            {
                var thisSlope = points[0].X == points[i].X ? Double.PositiveInfinity : (points[0].Y - points[i].Y) / (points[0].X - points[i].X);
                if (thisSlope != lastSlope)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Cross-multiplies the two slopes from point1, (y1-y2)(x1-x3) == (y1-y3)(x1-x2), so no
        /// division is needed. Vertical lines need no special case.
        /// </summary>
        public static bool PointsAreCollinear(Point point1, Point point2, Point point3)
        {
            double baseY = point1.Y - point2.Y;
            double baseX = point1.X - point3.X;
            double calcY = point1.Y - point3.Y;
            double calcX = point1.X - point2.X;

            return (baseY * baseX) == calcY * calcX;
        }

        public static double Rad2Deg(double radians)
        {
            return radians * (180.0 / Math.PI);
        }


        /// <summary>
        ///     Converts Degrees to Radians
        /// </summary>
        /// <param name="degrees">degree value</param>
        /// <returns>Radian</returns>
        public static double Deg2Rad(double degrees)
        {
            return degrees * (Math.PI / 180.0);
        }

        /// <summary>
        /// Returns the dot product of vector AB with vector BC. For A(0,0), B(1,0), C(2,0) it is
        /// 1*1 + 0*0 = 1, and a negative result means the path from B turns back against AB.
        /// </summary>
        public static double DotProduct(Point pointA, Point pointB, Point pointC)
        {
            double dot_prod = (pointB.X - pointA.X) * (pointC.X - pointB.X) + (pointB.Y - pointA.Y) * (pointC.Y - pointB.Y);
            return dot_prod;
        }
        /// <summary>
        /// Same formula as the Point overload. Only X and Y of the two XYZPoint arguments are used.
        /// </summary>
        public static double DotProduct(XYZPoint pointA, XYZPoint pointB, Point pointC)
        {
            double dot_prod = (pointB.X - pointA.X) * (pointC.X - pointB.X) + (pointB.Y - pointA.Y) * (pointC.Y - pointB.Y);
            return dot_prod;
        }

        /// <summary>
        /// Returns the 2D cross product of AB and AC. For A(0,0), B(1,0), C(0,1) it is 1*1 - 0*0 =
        /// 1. The sign says which side of line AB the point C lies on, and zero means collinear.
        /// </summary>
        public static double CrossProduct(Point pointA, Point pointB, Point pointC)
        {
            double cross_prod = (pointB.X - pointA.X) * (pointC.Y - pointA.Y) - (pointB.Y - pointA.Y) * (pointC.X - pointA.X);
            return cross_prod;
        }

        /// <summary>
        /// Same as the Point overload, ignoring any third coordinate of the XYZPoint arguments.
        /// </summary>
        public static double CrossProduct(XYZPoint pointA, XYZPoint pointB, Point pointC)
        {
            double cross_prod = (pointB.X - pointA.X) * (pointC.Y - pointA.Y) - (pointB.Y - pointA.Y) * (pointC.X - pointA.X);
            return cross_prod;
        }

        /// <summary>
        /// Converts from degrees minutes to decimal degrees
        /// </summary>
        /// <param name="currentCoordinateValue">string value that is Degrees with a decimal appended to the end of minutes (i.e. -83.378317)</param>
        /// <param name="sDirection">N,E,S,W direction of measurement, if not passed, function decides based on sign</param>
        /// <returns>Input value converted to decimal degrees</returns>
        public static DecimalDegrees DM2DD(string currentCoordinateValue, string sDirection = null)
        {
            // The sign comes from the direction letter when one is given, otherwise from the
            // parsed value. Only the uppercase letters N, E, S and W are recognised. Any other
            // letter returns zero.
            double directionModifier;
            if (sDirection == null)
            {
                directionModifier = Math.Sign(Double.Parse(currentCoordinateValue, CultureInfo.InvariantCulture));
            }
            else
            {
                switch (sDirection)
                {
                    case "N":
                        directionModifier = 1.0;
                        break;
                    case "W":
                        directionModifier = -1.0;
                        break;
                    case "S":
                        directionModifier = -1.0;
                        break;
                    case "E":
                        directionModifier = 1.0;
                        break;
                    default:
                        return 0; // unknown direction
                }
            }

            string paddedCoordinateValue = currentCoordinateValue;
            // Trace for "-8322.5": the point is at index 5, minutes = 22.5 / 60 = 0.375 and
            // degrees = |-83| = 83, so the result is -1 * 83.375 = -83.375.
            int decimalPointIndex = paddedCoordinateValue.IndexOf(".");

            //Check for case like 87 not 87.0 and add a decimal point for processing and padded below
            if (decimalPointIndex < 0)
            {
                paddedCoordinateValue += ".00";
                decimalPointIndex = paddedCoordinateValue.IndexOf(".");
            }

            //Pad with 0s on the left so fill out to three spaces before decimal
            if (decimalPointIndex < 3)
            {
                // Left-padding guarantees at least three characters before the point, so there are
                // always two minute digits plus one degree character. "87" becomes "087.00", which
                // is read as 0 degrees and 87 minutes, giving 1.45.
                var padding = new string('0', 3 - decimalPointIndex);
                paddedCoordinateValue = padding + paddedCoordinateValue;
                decimalPointIndex = 3;
            }

            //Get minutes and fraction of minutes
            double minutes = Math.Abs(Double.Parse(paddedCoordinateValue.Substring(decimalPointIndex - 2), CultureInfo.InvariantCulture)) / 60.0;

            // Everything in front of the two minute digits is degrees, including any leading minus
            // sign. That sign is dropped by Math.Abs below, and the direction modifier is applied
            // instead.
            string degreeValue = paddedCoordinateValue.Substring(0, decimalPointIndex - 2);

            if (degreeValue.Length == 0)
            {
                degreeValue = "0";
            }

            double degrees = Math.Abs(Double.Parse(degreeValue, CultureInfo.InvariantCulture));

            double decimalDegrees = directionModifier * (degrees + minutes);
            return decimalDegrees;
        }


        /// <summary>
        /// Converts degrees minutes seconds to decimal degress
        /// </summary>
        /// <param name="input">Degrees, minutes and seconds, optionally followed by a N, E, S or W direction</param>
        /// <returns>Input value converted to decimal degrees</returns>
        public static DecimalDegrees DMS2DD(string input)
        {
            double decimalDegrees, m, s;

            // A trailing S or W (either case) makes the result negative. The last character is
            // read before splitting, so a direction letter is only honoured at the very end.
            var DorW = input.Substring(input.Length - 1, 1);
            string sign = string.Empty;
            if (DorW.ToUpper() == "S" || DorW.ToUpper() == "W")
            {
                sign = "-";
            }
            // Spaces, quotes, the degree sign and the letters d, m, s, n, e and w all act as
            // separators. The first three remaining tokens are read as degrees, minutes and
            // seconds, using the current culture. "83 22 30 W" gives 83 + 22/60 + 30/3600 =
            // 83.375, negated to -83.375.
            var split = input.ToLower().Split(new[] { ' ', '\'', '\"', '°', 'd', 'm', 's', 'n', 's', 'w', 'e' }, StringSplitOptions.RemoveEmptyEntries);
            // get seconds
            s = Double.Parse(split[2]);
            // add minutes
            m = Double.Parse(split[1]);
            // add degrees
            var D = Double.Parse(split[0]);

            // A negative degrees token also makes the result negative, whatever the direction
            // letter says.
            sign = Math.Sign(D) == -1 ? "-" : sign;
            var d = Math.Abs(D);

            m /= 60.0;
            s /= 3600.0;
            decimalDegrees = d + m + s;

            if (!String.IsNullOrEmpty(sign))
            {
                decimalDegrees = decimalDegrees * -1;
            }

            return decimalDegrees;
        }

        public static DegreesMinutesSeconds DD2DMS(DecimalDegrees input)
        {
            // At exactly zero the sign is 0, which is harmless because the degrees are also 0.
            // The sign goes on the first non-zero part; the parts after it stay positive.
            var sign = Math.Sign(input.Value);
            var ddAbs = Math.Abs((double)input);
            var degrees = (int)Math.Floor(ddAbs);
            // Rounding to 10 places before truncating absorbs floating error. For example, a
            // fraction that multiplies to 29.99999999999 minutes becomes 30 rather than 29.
            var minutes = (int)Math.Round(((ddAbs) - degrees) * 60, 10);
            // Seconds are what remains after the whole degrees and minutes are removed. For
            // 10.5125 that is (10.5125 - 10.5) * 3600 = 45, giving 10° 30' 45".
            var seconds = (((ddAbs)) - (degrees + minutes / 60.0)) * 60.0 * 60.0;
            var seconds2 = seconds.RoundToNearest(.0001);

            DegreesMinutesSeconds result = new DegreesMinutesSeconds
            {
                Degrees = (degrees * sign),
                Minutes = degrees == 0 ? minutes * sign : minutes,
                Seconds = degrees == 0 && minutes == 0 ? seconds2 * sign : seconds2
            };

            return result;
        }

        public static DegreesMinutes DD2DM(double currentCoordinateValue)
        {
            var sign = Math.Sign(currentCoordinateValue);
            currentCoordinateValue = Math.Abs(currentCoordinateValue);

            // The cast truncates toward zero on the absolute value. 83.375 gives 83 degrees and
            // 0.375 * 60 = 22.5 minutes, and -0.5 gives 0 degrees and -30 minutes.
            var fraction = currentCoordinateValue % 1;
            var degrees = (int)currentCoordinateValue;
            var minutes = 60.0 * fraction;


            DegreesMinutes result = new DegreesMinutes
            {
                Degrees = (sign * degrees),
                Minutes = degrees == 0 ? sign * minutes : minutes
            };

            return result;
        }

        public static double TopconDMS2DD(string currentCoordinateValue)
        {
            // Parses with the current culture, converts the number to TopconDegreesMinutesSeconds,
            // and then reads the DecimalDegrees result back as a double.
            return (double)TopconDMS2DD((TopconDegreesMinutesSeconds)double.Parse(currentCoordinateValue));
        }
        public static DecimalDegrees TopconDMS2DD(TopconDegreesMinutesSeconds currentCoordinateValue)
        {
            double dmsdecimal = (double)currentCoordinateValue;

            int neg = Math.Sign(dmsdecimal);

            double abs = Math.Abs(dmsdecimal);

            double degrees = Math.Floor(abs);

            // The packed value is read as D.MMSS. For 83.2230, the fraction is 0.2230, and 0.2230
            // * 100 floors to 22 minutes. Rounding to 8 places first stops a fraction stored as
            // 0.22999999 from flooring to 22 instead of 23.
            double subMin = Math.Floor(Math.Round((abs - degrees), 8, MidpointRounding.AwayFromZero) * 100);

            // Seconds are the digits after the minute pair: (0.2230 - 0.22) * 10000 = 30.
            double subsec = (((abs - degrees) - subMin / 100) * 100 * 100);

            // The sign taken from the packed value multiplies the whole result, giving 83 + 22/60
            // + 30/3600 = 83.375 for the example.
            double dd = neg * (degrees + (subMin / 60) + subsec / 3600);

            return dd;
        }
        /// <summary>
        /// Inverse of the packed conversion; the sign goes on the first non-zero part. Seconds are not rounded
        /// and can carry floating-point residue.
        /// </summary>
        public static TopconDegreesMinutesSeconds DD2TopconDMS(DecimalDegrees currentCoordinateValue)
        {
            var sign = Math.Sign((double)currentCoordinateValue);
            currentCoordinateValue = Math.Abs((double)currentCoordinateValue);

            // Peels off whole degrees, then whole minutes, scaling the remainder by 60 each time.
            // 83.375 gives 83 degrees, then 22.5 becomes 22 minutes, and 0.5 * 60 = 30 seconds.
            var degrees = (int)Math.Floor((double)currentCoordinateValue);
            currentCoordinateValue -= degrees;
            currentCoordinateValue *= 60;

            var minutes = (int)Math.Floor((double)currentCoordinateValue);
            currentCoordinateValue -= minutes;
            var seconds = (double)currentCoordinateValue * 60;

            TopconDegreesMinutesSeconds result = new TopconDegreesMinutesSeconds
            {
                Degrees = (sign * degrees),
                Minutes = degrees == 0 ? sign * minutes : minutes,
                Seconds = degrees == 0 && minutes == 0 ? sign * seconds : seconds
            };

            return result;
        }

        public static double ColonSeparatedDMS2DD(string coordinate)
        {
            // A leading N, E, S or W (either case) sets the sign, and its character is stripped
            // before the degrees are parsed. Input must have at least three colon-separated parts,
            // or indexing throws. Parsing uses the current culture.
            double direction = 1f;
            bool dirKnown = true;
            if (coordinate.StartsWith("S", StringComparison.InvariantCultureIgnoreCase) || coordinate.StartsWith("W", StringComparison.InvariantCultureIgnoreCase))
            {
                direction = -1f;
            }
            else if (coordinate.StartsWith("N", StringComparison.InvariantCultureIgnoreCase) || coordinate.StartsWith("E", StringComparison.InvariantCultureIgnoreCase))
            {
                direction = 1f;
            }
            else
            {
                dirKnown = false;
            }

            string[] resultArray = coordinate.Split(new string[] { ":" }, StringSplitOptions.None);
            // "W83:22:30" parses degrees from "83", minutes 22 and seconds 30, giving -(83 +
            // 0.375) = -83.375.
            double degrees = dirKnown ? Convert.ToDouble(resultArray[0].Substring(1, resultArray[0].Length - 1)) : Convert.ToDouble(resultArray[0]);
            double minutes = Convert.ToDouble(resultArray[1]);
            double seconds = Convert.ToDouble(resultArray[2]);

            // Without a letter, a negative degrees part such as "-83:22:30" is flipped to positive
            // and carried by direction instead. Otherwise the minutes and seconds would be added
            // to -83, giving -82.625 instead of -83.375.
            if (!dirKnown && resultArray[0].TrimStart().StartsWith("-"))
            {
                direction = -1f;
                degrees = -degrees;
            }

            double ddVal = degrees + (minutes / 60f) + (seconds / 3600f);

            return direction * ddVal;
        }

        [Obsolete("Moved to CoordinateConversion")]
        public static int GetWGS84UtmSRID(int zone, string hemisphere)
        {
            return CoordsConvert.GetWGS84UtmSRID(zone, hemisphere);
        }

        [Obsolete("Moved to CoordinateConversion")]
        public static int GetUtmZoneFromSRID(int srid)
        {
            return CoordsConvert.GetUtmZoneFromSRID(srid);
        }

        [Obsolete("Moved to CoordinateConversion")]
        public static string GetUtmNSFromSRID(int srid)
        {
            return CoordsConvert.GetUtmNSFromSRID(srid);
        }

        /// <summary>
        /// This function converts decimal to fractional form [-][I ]N/D 
        /// </summary>
        /// <param name="percent">Decimal form which has to be converted.</param>
        /// <param name="accuracy">Tolerance used when approximating the fraction.</param>
        /// <returns>Rational number format of the supplied percentage i.e; 100% will return 1 (1/1)</returns>
        public static int Percent2Ratio_DodgyResults_BeVeryCareful(double percent, double accuracy = 1.0E-10)
        {
            // Works on percent / 100, splitting it into a sign, a whole part and a fraction. If
            // the fraction is within accuracy of 0 or 1, the signed whole number (or whole + 1) is
            // returned. 100 percent gives 1.
            percent = percent / 100.0f;

            //We want negative numbers so we need the original number's sign
            int percentSign = percent < 0.0d ? -1 : 1;
            percent = percent < 0.0d ? -percent : percent; // Work with absolute value

            // Whole part of fractional number (I)
            int whole = (int)percent;
            percent -= whole; // Leave just fractional part

            double lowerBoundary = percent - accuracy;

            // Fractional part lies below the lower boundary
            if (lowerBoundary < 0.0f)
            {
                return percentSign * whole;
            }

            double higherBoundary = percent + accuracy;

            // Fractional part lies beyond the higher boundary
            if (higherBoundary > 1.0f)
            {
                return percentSign * (whole + 1);
            }

            // a/b starts as the lower fraction 0/1, and d/lb starts as the upper fraction 1/la,
            // where la = floor(1/higherBoundary). Each loop pass moves one of them toward the
            // fraction by repeated mediant steps.
            int a = 0, b = 1;
            int d = 1;

            int la = (int)(1.0f / higherBoundary);
            int lb = la;

            for (;;)
            {
                // lc counts how many copies of the upper fraction can be added to the lower one
                // while staying at or below lowerBoundary. A count of zero ends the search, and
                // ld1 does the same for the upper side.
                int lc = (int)((b * lowerBoundary - a) / (d - lb * lowerBoundary));
                if (lc == 0)
                {
                    break;
                }
                a = a + (lc * d);
                b = b + (lc * lb);

                int ld1 = (int)((d - lb * higherBoundary) / (b * higherBoundary - a));
                if (ld1 == 0)
                {
                    break;
                }
                d = d + (ld1 * a);
                lb = lb + (ld1 * b);
            }
            int denominator = b + lb;

            // Trace for 50: the fraction is 0.5, la = 1, and the first lc is 0. The denominator is
            // therefore 1 + 1 = 2, and the result is (0*2 + 0 + 1) * 2 = 2.
            return percentSign * (whole * denominator + a + d) * denominator;
        }

        public static double Percent2Ratio(double percent, int numberOfDecimalPlaces = 4)
        {
            if (percent == 0)
            {
                return 0;
            }

            // Treats a percentage grade as 100 / percent, rounded away from zero at the midpoint.
            // 25 gives 4, and 0 returns 0 rather than dividing by zero.
            double ratio = Math.Round(100 / percent, numberOfDecimalPlaces, MidpointRounding.AwayFromZero);

            return ratio;
        }

        public static double Ratio2Percent(double ratio)
        {
            if (ratio == 0)
            {
                return 0;
            }

            // Inverse of Percent2Ratio: a ratio of 4 gives (1/4) * 100 = 25. A ratio of 0 returns
            // 0.
            double percentage = (1 / ratio) * 100;

            return percentage;
        }

        public static double Ratio2Degrees(double ratio)
        {
            double radians = UnitConversions.Ratio2Radians(ratio);
            double degrees = UnitConversions.Rad2Deg(radians);

            return degrees;
        }

        public static double Ratio2Radians(double ratio)
        {
            // A ratio of 0 returns 0 radians. Otherwise the angle is atan(1 / ratio), so a ratio
            // of 1 gives pi/4, which Ratio2Degrees turns into 45.
            if (ratio == 0)
            {
                return 0;
            }

            //Tan = O/A so opposite would be 1 and adjacent would be the ratio.
            double radians = Math.Atan(1 / ratio);

            return radians;
        }

        public static Vector GradeToVector(double gradePercentage, double desiredLength = 1, bool xToRight = true)
        {
            // scaledGrade is (grade/100)^2. The vector has the requested length and a |Y/X| slope
            // of grade/100; a 100 percent grade with length 1 gives (0.7071, -0.7071).
            var scaledGrade = .0001 * gradePercentage * gradePercentage;

            var X = desiredLength / Math.Sqrt(1 + scaledGrade);
            // A positive grade yields a negative Y. For grade 0, 1/scaledGrade is infinity and the
            // sign is 0, so Y is 0 and the vector is (length, 0).
            var Y = -Math.Sign(gradePercentage) * desiredLength / Math.Sqrt(1 + 1 / scaledGrade);

            return new Vector(xToRight ? X : -X, Y);
        }

        public static double VectorToGrade(Vector slopeIndicator)
        {
            // Reverses GradeToVector: negative Y reads as a positive grade, and X is taken as an
            // absolute value. (0.7071, -0.7071) gives 100. X of zero gives infinity, or NaN when Y
            // is also zero.
            var ratio = -100 * slopeIndicator.Y / Math.Abs(slopeIndicator.X);
            return ratio;
        }

        [Obsolete("Moved to GeoCalcs")]
        public static Point RotatePointAroundPoint(Point sourceUtm, Point topLeft, double angle)
        {
            return GeoCalcs.RotatePointAroundPoint(sourceUtm, topLeft, angle);
        }

    }
}
