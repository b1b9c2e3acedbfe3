using MapLib;
using System;

namespace SurfaceLib.HelperCode
{
    public class ElevationToAspect
    {
        //  a b c
        //  d e f
        //  g h i
        //e is the target point
        private static readonly double _radToDeg = 180 / Math.PI;
        /// <summary>
        /// Returns aspect in degrees from the same neighbourhood gradients as GetSlope.
        /// </summary>
        public static double GetAspect(double z1, double z2, double z3, double z4, double z5, double z6, double z7, double z8)
        {
            double dZdX = z3 - z5 + 2 * (z2 - z6) + z1 - z7;
            double dZdY = z7 - z5 + 2 * (z8 - z4) + z1 - z3;
            // When dZdX is zero both the division and the sign term would divide by zero,
            // so the aspect is taken from the sign of dZdY instead.
            if (dZdX == 0 && dZdY != 0)
                return dZdY > 0 ? 180 : 0;
            return 180 - Math.Atan(dZdY/dZdX) * _radToDeg + 90 * (dZdX / Math.Abs(dZdX));
        }
    }
}
