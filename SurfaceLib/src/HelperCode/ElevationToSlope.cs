using MapLib;
using System;

namespace SurfaceLib.HelperCode
{
    public class ElevationToSlope
    {
        //  a b c
        //  d e f
        //  g h i
        //e is the target point
        private static readonly double _radToDeg = 180/Math.PI; 
        
        /// <summary>
        /// Horn-style gradient over the 3×3 window, returning slope in degrees; the divisor 8
        /// assumes unit cell spacing.
        /// </summary>
        public static double GetSlope(double z1, double z2, double z3, double z4, double z5, double z6, double z7, double z8)
        {
            double dZdX = (z3 - z5 + 2 * (z2 - z6) + z1 - z7) / 8.0;
            double dZdY = (z7 - z5 + 2 * (z8 - z4) + z1 - z3) / 8.0;
            return Math.Atan(Math.Sqrt(dZdX * dZdX + dZdY * dZdY)) * _radToDeg;
        }
    }
}
