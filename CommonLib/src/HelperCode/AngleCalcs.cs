using System;
using System.Windows;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Arithmetic on angles in degrees.
    /// </summary>
    public static class AngleCalcs
    {
        /// <summary>
        /// Sum of the two angles, wrapped to 0 to 360.
        /// </summary>
        public static double AngleAdd(double originalAngle, double degreesToAdd)
        {
            return NormalizeAngle0To360(originalAngle + degreesToAdd);
        }

        /// <summary>
        /// Wraps to 0 (inclusive) to 360 (exclusive): -90 gives 270 and 725 gives 5.
        /// </summary>
        public static double NormalizeAngle0To360(this double angle)
        {
            angle %= 360.0;
            if (angle < 0)
            {
                angle += 360.0;
            }
            // -1e-15 % 360 + 360 rounds to 360.
            return angle >= 360.0 ? 0 : angle;
        }

        /// <summary>
        /// Wraps to -180 (exclusive) to 180 (inclusive): 270 gives -90.
        /// </summary>
        public static double NormalizeAngleMinus180To180(double angle)
        {
            angle = NormalizeAngle0To360(angle);
            return angle > 180.0 ? angle - 360.0 : angle;
        }

        /// <summary>
        /// Signed turn along the shorter arc from the first angle to the second, -180 to 180.
        /// For example 350 to 10 gives 20, and 10 to 350 gives -20.
        /// </summary>
        public static double DifferenceBetweenAngles(double fromAngle, double toAngle)
        {
            return NormalizeAngleMinus180To180(toAngle - fromAngle);
        }

        /// <summary>
        /// Clockwise (increasing bearing) turn from the first angle to the second, 0 to 360.
        /// For example 350 to 10 gives 20, and 10 to 350 gives 340.
        /// </summary>
        public static double DifferenceBetweenAnglesInClockwiseDirection(double fromAngle, double toAngle)
        {
            return NormalizeAngle0To360(toAngle - fromAngle);
        }

        /// <summary>
        /// Direction of the vector from the first point to the second, counter-clockwise from +X
        /// (east), 0 to 360. 90 minus this value is the compass bearing.
        /// </summary>
        public static double GetVectorDirectionsInDegree(Point from, Point to)
        {
            return NormalizeAngle0To360(UnitConversions.Rad2Deg(Math.Atan2(to.Y - from.Y, to.X - from.X)));
        }
    }
}
