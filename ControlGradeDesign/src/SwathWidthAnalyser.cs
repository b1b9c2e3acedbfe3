using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using CommonLib.HelperCode;

namespace ControlGradeDesign
{
    /// <summary>
    /// Estimates the spacing between neighbouring passes of points logged along driven lines.
    /// </summary>
    public static class SwathWidthAnalyser
    {
        /// <summary>
        /// For each point, the nearest other point lying across the local direction of travel
        /// (more than 60° off it, and further than half the along-track spacing) is taken as its
        /// neighbour on the next pass; the median of those distances is the swath width. NaN when
        /// there are fewer than three points or no point has a neighbouring pass.
        /// </summary>
        public static double GetSwathWidth(IEnumerable<XYZPoint> points, ProgressChangedEventHandler progressChanged = null, CancellationToken canceller = default)
        {
            var pts = points.ToList();
            if (pts.Count < 3) return double.NaN;

            var steps = new List<double>();
            for (int i = 1; i < pts.Count; i++)
                steps.Add(Math.Sqrt(sq(pts[i].X - pts[i - 1].X) + sq(pts[i].Y - pts[i - 1].Y)));
            double alongTrack = median(steps);

            var widths = new List<double>();
            for (int i = 0; i < pts.Count; i++)
            {
                canceller.ThrowIfCancellationRequested();
                // heading from the points either side
                var a = pts[Math.Max(i - 1, 0)];
                var b = pts[Math.Min(i + 1, pts.Count - 1)];
                double hx = b.X - a.X, hy = b.Y - a.Y;
                double hLength = Math.Sqrt(hx * hx + hy * hy);
                if (hLength == 0) continue;

                double best = double.MaxValue;
                for (int j = 0; j < pts.Count; j++)
                {
                    double dx = pts[j].X - pts[i].X, dy = pts[j].Y - pts[i].Y;
                    double d2 = dx * dx + dy * dy;
                    if (d2 >= best * best || d2 <= sq(alongTrack / 2)) continue;
                    // cos 60° = 0.5: further off the heading than that counts as across
                    if (Math.Abs(dx * hx + dy * hy) / (Math.Sqrt(d2) * hLength) < 0.5)
                        best = Math.Sqrt(d2);
                }
                if (best < double.MaxValue) widths.Add(best);
                if (progressChanged != null && i % 1000 == 0)
                    progressChanged(null, new ProgressChangedEventArgs(100 * i / pts.Count, "Analysing swath width..."));
            }
            return widths.Count == 0 ? double.NaN : median(widths);
        }

        static double sq(double v) => v * v;

        static double median(List<double> values)
        {
            values.Sort();
            return values[values.Count / 2];
        }
    }
}
