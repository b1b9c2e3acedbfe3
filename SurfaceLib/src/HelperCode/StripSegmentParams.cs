/*
 * Describes one segment of a strip as a rectangle with its linear fit parameters. The rectangle
 * spans Minimum to Maximum on one axis and StartEdgeDistance to StartEdgeDistance plus StripWidth
 * on the other.
 */
using CommonLib.HelperCode;
using System.Collections.Generic;
using System.Windows;

namespace SurfaceLib.HelperCode
{
    public class StripSegmentParams
    {
        private List<Point> _boundary;

        public StripSegmentParams(double minimum, double maximum, double startEdgeDistance, double stripWidth, LinearBestFitParams primaryFitParams, LinearBestFitParams secondaryFitParams = null)
        {
            this.Minimum = minimum;
            this.Maximum = maximum;
            this.PrimaryFitParams = primaryFitParams;
            this.SecondaryFitParams = secondaryFitParams;
            this.StartEdgeDistance = startEdgeDistance;
            this.StripWidth = stripWidth;
        }

        /// <summary>
        /// Copies an existing segment but replaces the primary fit with a new slope and intercept,
        /// keeping the old fit's MeanX. The secondary fit object is shared with the original, and
        /// PlaneParams is left unset.
        /// </summary>
        public StripSegmentParams(StripSegmentParams old, double slope, double intercept)
        {
            Minimum = old.Minimum;
            Maximum = old.Maximum;

            PrimaryFitParams = new LinearBestFitParams(slope, intercept, old.PrimaryFitParams.MeanX);
            SecondaryFitParams = old.SecondaryFitParams;
            StartEdgeDistance = old.StartEdgeDistance;
            StripWidth = old.StripWidth;
        }

        public double Minimum { get; set; }
        public double Maximum { get; set; }
        public double StartEdgeDistance { get; set; }
        public double StripWidth { get; set; }
        public List<Point> Boundary
        {
            get
            {
                // The boundary is built once, on first read, as a closed five-point ring that
                // repeats the first corner. Later changes to Minimum, Maximum, StartEdgeDistance
                // or StripWidth do not update a ring that is already built.
                if (_boundary == null)
                {
                    _boundary = new List<Point>() { new Point(Minimum, StartEdgeDistance), new Point(Maximum, StartEdgeDistance), new Point(Maximum, StartEdgeDistance + StripWidth), new Point(Minimum, StartEdgeDistance + StripWidth), new Point(Minimum, StartEdgeDistance) };
                }
                return _boundary;
            }
            set
            {
                _boundary = value;
            }
        }
        public LinearBestFitParams PrimaryFitParams { get; set; }
        public LinearBestFitParams SecondaryFitParams { get; set; }
        public PlaneParameters PlaneParams { get; set; }
        public double Middle
        {
            get
            {
                return (Minimum + Maximum) * 0.5;
            }
        }
    }
}
