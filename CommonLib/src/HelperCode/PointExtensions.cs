using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;

namespace CommonLib.HelperCode
{

    public static class PointExtensions
    {
        public static Point ToPoint(this Point3D point)
        {
            return new Point(point.X, point.Y);
        }

        public static List<Point> ToPointsList(this IEnumerable<Point3D> points)
        {
            // Null input returns null rather than throwing, unlike ToPoints below. Z is dropped.
            return points?.Select(p => new Point(p.X, p.Y))?.ToList();
        }

        /// <summary>
        /// converts x y pairs to point (no coercions performed)
        /// </summary>
        public static List<Point> ToPoints(this IEnumerable<Point<int>> points)
        {
            return points.Select(p => new Point(p.X, p.Y)).ToList();
        }

        public static Point3D To3D(this Point point, double z)
        {
            return new Point3D(point.X, point.Y, z);
        }

        public static Vector3D ToVector(this Point3D point)
        {
            return new Vector3D(point.X, point.Y, point.Z);
        }

        public static Point ToPoint(this Vector vector)
        {
            return new Point(vector.X, vector.Y);
        }

        public static Vector ToVector(this Point point)
        {
            return new Vector(point.X, point.Y);
        }

        /// <summary>
        /// Tests if a point data is of an acceptable type for surfacing. Returns false if a checked coordinate is infinity, max value, min value or NaN (only X and Y are checked for boundaries).
        /// </summary>
        public static bool IsRightForSurfacing(this XYZPoint point, bool isBoundary = false)
        {
            // Boundary points are checked on X and Y only, so a boundary vertex with a NaN Z still
            // passes.
            return isBoundary ? (pointValueSanityCheck(point.X) && pointValueSanityCheck(point.Y)) : (pointValueSanityCheck(point.X) && pointValueSanityCheck(point.Y) && pointValueSanityCheck(point.Z));


            bool pointValueSanityCheck(double n)
            {
                return !(double.IsInfinity(n) || double.IsNaN(n) || n == double.MaxValue || n == double.MinValue);
            }
        }

        /// <summary>
        /// Convert points to a copy-and-paste into Excel or some other tab delimited value format
        /// </summary>
        public static string ToExcel(this IEnumerable<Point> points)
        {
            return ToCSV(points, '\t');
        }
        /// <summary>
        /// Convert points to a comma separated value (csv) format
        /// </summary>
        public static string ToCSV(this IEnumerable<Point> points, char seperator = ',')
        {
            // Numbers use the current culture, so the decimal separator follows the user's
            // settings. Rows are joined with "\n" only and there is no trailing newline; empty
            // input gives an empty string.
            return string.Join("\n", points.Select(p => String.Format("{0}{1}{2}", p.X, seperator, p.Y)));
        }

        /// <summary>
        /// Convert points to a copy-and-paste into Excel or some other tab delimited value format
        /// </summary>
        public static string ToExcel(this IEnumerable<Point3D> points)
        {
            return ToCSV(points, '\t');
        }
        /// <summary>
        /// Convert points to a comma separated value (csv) format
        /// </summary>
        public static string ToCSV(this IEnumerable<Point3D> points, char seperator = ',')
        {
            return string.Join("\n", points.Select(p => string.Format("{0}{1}{2}{3}{4}", p.X, seperator, p.Y, seperator, p.Z)));
        }

        public static Point InterpolateWith(this Point a, Point b, double proportion)
        {
            return PolyLineUtils.Interpolate(a, b, proportion);
        }

        public static Point3D InterpolateWith(this Point3D a, Point3D b, double proportion)
        {
            return PolyLineUtils.Interpolate(a, b, proportion);
        }

        public static Rect GetExtent(this IEnumerable<Point> points)
        {
            // With empty input the loop never runs, so width becomes MinValue - MaxValue, which is
            // negative infinity, and the Rect constructor throws ArgumentException. A single point
            // gives a zero-size rect at that point. NaN coordinates fail every comparison and are
            // ignored.
            double xMin = double.MaxValue, xMax = double.MinValue,
                   yMin = double.MaxValue, yMax = double.MinValue;

            double x, y;
            foreach (var p in points)
            {
                x = p.X;
                y = p.Y;
                if (x < xMin) xMin = x;
                if (x > xMax) xMax = x;
                if (y < yMin) yMin = y;
                if (y > yMax) yMax = y;
            }

            return new Rect(xMin, yMin, xMax - xMin, yMax - yMin);
        }

        /// <summary>
        /// Gets the 2D extent of a list of XYZPoints.
        /// </summary>
        public static Rect GetExtent2D(this IEnumerable<XYZPoint> points)
        {
            // Z is ignored; empty input throws the same way as GetExtent.
            double xMin = double.MaxValue, xMax = double.MinValue,
                   yMin = double.MaxValue, yMax = double.MinValue;

            double x, y;
            foreach (var p in points)
            {
                x = p.X;
                y = p.Y;
                if (x < xMin) xMin = x;
                if (x > xMax) xMax = x;
                if (y < yMin) yMin = y;
                if (y > yMax) yMax = y;
            }

            return new Rect(xMin, yMin, xMax - xMin, yMax - yMin);
        }

        /// <summary>
        /// UTM points to longitude (X) and latitude (Y); see CoordsConvert.ConvertUtmToLl.
        /// </summary>
        public static List<Point> ConvertUtmToLl(this IEnumerable<Point> utmPoints, int utmZone, string utmNs)
            => CoordsConvert.ConvertUtmToLl(utmPoints, utmZone, utmNs);

        public static List<Point> ConvertUtmToLl(this IEnumerable<Point> utmPoints, string utmZoneNs)
            => CoordsConvert.ConvertUtmToLl(utmPoints, utmZoneNs);

        public static Point ConvertUtmToLl(this Point utmPoint, int utmZone, string utmNs)
            => CoordsConvert.ConvertUtmToLl(utmPoint, utmZone, utmNs);

        public static Point ConvertUtmToLl(this Point utmPoint, string utmZoneNs)
            => CoordsConvert.ConvertUtmToLl(utmPoint, utmZoneNs);

        /// <summary>
        /// Turns the vector by the angle in degrees, clockwise for a positive angle in y-up
        /// coordinates (as UnitConversions.RotatePointAroundOrigin), so turning by
        /// Vector.AngleBetween(b, a) takes a onto b's direction.
        /// </summary>
        public static Vector Rotate(this Vector vector, double degrees)
        {
            double radians = UnitConversions.Deg2Rad(degrees);
            double cos = Math.Cos(radians);
            double sin = Math.Sin(radians);
            return new Vector(vector.X * cos + vector.Y * sin, -vector.X * sin + vector.Y * cos);
        }
    }
}
