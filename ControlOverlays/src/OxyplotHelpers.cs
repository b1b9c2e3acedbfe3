using OxyPlot;
using OxyPlot.Axes;
using Shapes2DHelper;
using System.Collections.Generic;
using System.Linq;

namespace ControlOverlays
{
    public static class OxyplotHelpers
    {
        /// <summary>
        /// Zooms <paramref name="to"/> to the range <paramref name="from"/> shows. Returns false
        /// when it already shows that range, so two axes synced both ways stop echoing.
        /// </summary>
        public static bool SyncAxisZoom(Axis from, Axis to)
        {
            if (from == null || to == null)
                return false;
            double minimum = from.ActualMinimum, maximum = from.ActualMaximum;
            if (double.IsNaN(minimum) || double.IsNaN(maximum))
                return false;
            var tolerance = 1e-9 * System.Math.Max(1, System.Math.Abs(maximum - minimum));
            if (System.Math.Abs(to.ActualMinimum - minimum) <= tolerance && System.Math.Abs(to.ActualMaximum - maximum) <= tolerance)
                return false;
            to.Zoom(minimum, maximum);
            return true;
        }

        /// <summary>
        /// The points thinned by Douglas-Peucker with the tolerance in plot units.
        /// </summary>
        public static List<DataPoint> DouglasPeuckerReduction(this IList<DataPoint> points, double tolerance)
        {
            return LineSimplifier.DouglasPeuckerReduction(points.Select(p => new System.Windows.Point(p.X, p.Y)).ToList(), tolerance)
                .Select(p => new DataPoint(p.X, p.Y)).ToList();
        }
    }
}
