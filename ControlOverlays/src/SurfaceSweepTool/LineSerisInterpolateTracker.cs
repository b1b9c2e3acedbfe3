using OxyPlot;
using OxyPlot.Series;
using System.Collections.Generic;
using System.Linq;

namespace ControlOverlays.SurfaceSweepTool
{
    /// <summary>
    /// A line series whose tracker also reports, at the tracked distance, the values of the series
    /// tagged "Elevation" and "Design" in the same plot (interpolated between their points) and their
    /// grades, for use in TrackerFormatString as {Elevation}, {ElevationGrade}, {Design},
    /// {DesignGrade} and {DesignMinusElevation}. Off either line the value is NaN.
    /// </summary>
    public class LineSerisInterpolateTracker : LineSeries
    {
        public override TrackerHitResult GetNearestPoint(ScreenPoint point, bool interpolate)
        {
            var result = base.GetNearestPoint(point, interpolate);
            if (result == null)
                return null;

            var x = result.DataPoint.X;
            var (elevation, elevationGrade) = interpolateAt(findSeries("Elevation"), x);
            var (design, designGrade) = interpolateAt(findSeries("Design"), x);
            var item = new TrackerValues
            {
                Elevation = elevation,
                ElevationGrade = elevationGrade,
                Design = design,
                DesignGrade = designGrade,
                DesignMinusElevation = design - elevation,
            };
            result.Item = item;
            result.Text = StringHelper.Format(ActualCulture, TrackerFormatString, item, Title,
                XAxis.Title ?? DefaultXAxisTitle, XAxis.GetValue(result.DataPoint.X),
                YAxis.Title ?? DefaultYAxisTitle, YAxis.GetValue(result.DataPoint.Y));
            return result;
        }

        private LineSeries findSeries(string tag)
        {
            return PlotModel?.Series.OfType<LineSeries>().FirstOrDefault(s => tag.Equals(s.Tag));
        }

        /// <summary>
        /// The value and the grade in percent of the segment of series that spans x.
        /// </summary>
        private static (double value, double grade) interpolateAt(LineSeries series, double x)
        {
            IList<DataPoint> points = series?.Points;
            if (points == null)
                return (double.NaN, double.NaN);
            for (int i = 0; i < points.Count - 1; i++)
            {
                var p1 = points[i];
                var p2 = points[i + 1];
                if (double.IsNaN(p1.Y) || double.IsNaN(p2.Y) || x < p1.X || x > p2.X)
                    continue;
                if (p2.X == p1.X)
                    return (p1.Y, double.NaN);
                var slope = (p2.Y - p1.Y) / (p2.X - p1.X);
                return (p1.Y + slope * (x - p1.X), 100 * slope);
            }
            return (double.NaN, double.NaN);
        }

        public class TrackerValues
        {
            public double Elevation { get; set; }
            public double ElevationGrade { get; set; }
            public double Design { get; set; }
            public double DesignGrade { get; set; }
            public double DesignMinusElevation { get; set; }
        }
    }
}
