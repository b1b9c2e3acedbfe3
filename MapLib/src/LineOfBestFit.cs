using CommonLib.HelperCode;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace MapLib
{
    /// <summary>
    /// Least-squares straight lines y = slope * x + intercept through points.
    /// </summary>
    public static class LineOfBestFit
    {
        public static LinearBestFitParams GetLineOfBestFit(List<Point> points)
        {
            double meanX = points.Average(p => p.X);
            double meanY = points.Average(p => p.Y);
            double sxx = points.Sum(p => (p.X - meanX) * (p.X - meanX));
            double sxy = points.Sum(p => (p.X - meanX) * (p.Y - meanY));
            double slope = sxx == 0 ? 0 : sxy / sxx;
            return withR2(new LinearBestFitParams(slope, meanY - slope * meanX, meanX), points, meanY);
        }

        /// <summary>
        /// The best line with the slope fixed at slopePercent percent (1% is 0.01): it passes
        /// through the mean point. The returned slope is the fraction.
        /// </summary>
        public static LinearBestFitParams GetLineOfBestFitWhenSlopeConstant(List<Point> points, double slopePercent)
        {
            double slope = slopePercent / 100;
            double meanX = points.Average(p => p.X);
            double meanY = points.Average(p => p.Y);
            return withR2(new LinearBestFitParams(slope, meanY - slope * meanX, meanX), points, meanY);
        }

        private static LinearBestFitParams withR2(LinearBestFitParams line, List<Point> points, double meanY)
        {
            double total = points.Sum(p => (p.Y - meanY) * (p.Y - meanY));
            double residual = points.Sum(p => (p.Y - line.GetY(p.X)) * (p.Y - line.GetY(p.X)));
            line.R2 = total == 0 ? 1 : 1 - residual / total;
            return line;
        }
    }
}
