using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Plane geometry on projected (UTM) coordinates. Bearings are compass bearings in degrees:
    /// 0 is north (+Y), 90 is east (+X), growing clockwise.
    /// </summary>
    public static class GeoCalcs
    {
        public static double Deg2Rad(double degrees)
        {
            return degrees * (Math.PI / 180.0);
        }

        public static double Distance(Point point1, Point point2)
        {
            return Math.Sqrt(DistanceSquared(point1, point2));
        }

        public static double DistanceSquared(Point point1, Point point2)
        {
            double dX = point2.X - point1.X;
            double dY = point2.Y - point1.Y;
            return dX * dX + dY * dY;
        }

        /// <summary>
        /// The point reached by going the distance along the bearing; a negative distance goes
        /// the other way. For example (0,0), bearing 90, distance 10 gives (10,0).
        /// </summary>
        public static Point MovePoint(this Point start, double bearing, double distance)
        {
            double radians = Deg2Rad(bearing);
            return new Point(start.X + distance * Math.Sin(radians), start.Y + distance * Math.Cos(radians));
        }

        /// <summary>
        /// Bearing from the first point to the second, 0 to 360. Equal points give 0.
        /// </summary>
        public static double Points2Bearing(Point from, Point to)
        {
            return OffsetToBearing(to.X - from.X, to.Y - from.Y);
        }

        /// <summary>
        /// Bearing, 0 to 360, of an offset of dx east and dy north.
        /// </summary>
        public static double OffsetToBearing(double dx, double dy)
        {
            return AngleCalcs.NormalizeAngle0To360(UnitConversions.Rad2Deg(Math.Atan2(dx, dy)));
        }

        /// <summary>
        /// Rotates the point about the centre by the angle in degrees, counter-clockwise for a
        /// positive angle (a point north of the centre turned by 90 ends up west of it).
        /// </summary>
        public static Point RotatePointAroundPoint(this Point point, Point centre, double angle)
        {
            double radians = Deg2Rad(angle);
            double cos = Math.Cos(radians);
            double sin = Math.Sin(radians);
            double dX = point.X - centre.X;
            double dY = point.Y - centre.Y;
            return new Point(centre.X + dX * cos - dY * sin, centre.Y + dX * sin + dY * cos);
        }

        public static List<Point> RotatePointsAroundPoint(IEnumerable<Point> points, Point centre, double angle)
        {
            return points.Select(p => RotatePointAroundPoint(p, centre, angle)).ToList();
        }
    }
}
