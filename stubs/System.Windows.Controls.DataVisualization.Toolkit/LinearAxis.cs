// Stand-in for System.Windows.Controls.DataVisualization.Toolkit (WPF Toolkit charting), written for this project.
namespace System.Windows.Controls.DataVisualization.Charting
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.Windows.Media;

    /// <summary>Direction of an axis.</summary>
    public enum AxisOrientation
    {
        None,
        X,
        Y,
    }

    /// <summary>A numeric axis drawn with its tick labels and title; the chart sets its range.</summary>
    public class LinearAxis : FrameworkElement
    {
        private const double LabelSpace = 45;
        private const double TitleSpace = 20;

        public AxisOrientation Orientation { get; set; }

        public object Title { get; set; }

        public bool ShowGridLines { get; set; }

        /// <summary>
        /// The range is set only by the chart from the data. The toolkit's LinearAxis also takes
        /// user-set Minimum, Maximum and Interval properties, which this stub does not have.
        /// </summary>
        internal double ActualMinimum { get; set; }

        internal double ActualMaximum { get; set; } = 1;

        private double Length => this.Orientation == AxisOrientation.Y ? this.ActualHeight : this.ActualWidth;

        /// <summary>The value at a distance along the axis (from the bottom for Y, from the left for X).</summary>
        public IComparable GetValueAtPosition(UnitValue value)
        {
            return this.ActualMinimum + (value.Value / this.Length * (this.ActualMaximum - this.ActualMinimum));
        }

        internal double PositionOf(double value, double length)
        {
            return (value - this.ActualMinimum) / (this.ActualMaximum - this.ActualMinimum) * length;
        }

        internal IEnumerable<double> Ticks()
        {
            double interval = NiceInterval(this.ActualMaximum - this.ActualMinimum);
            for (double v = Math.Ceiling(this.ActualMinimum / interval) * interval; v <= this.ActualMaximum + (interval * 1e-9); v += interval)
            {
                yield return v;
            }
        }

        /// <summary>A 1, 2 or 5 times a power of ten step giving about five ticks over the range.</summary>
        internal static double NiceInterval(double range)
        {
            double raw = range / 5;
            double magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            double residual = raw / magnitude;
            return magnitude * (residual > 5 ? 10 : residual > 2 ? 5 : residual > 1 ? 2 : 1);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            return this.Orientation == AxisOrientation.Y ? new Size(LabelSpace + TitleSpace, 0) : new Size(0, TitleSpace * 2);
        }

        protected override void OnRender(DrawingContext dc)
        {
            var pen = new Pen(Brushes.Gray, 1);
            bool vertical = this.Orientation == AxisOrientation.Y;
            if (vertical)
            {
                dc.DrawLine(pen, new Point(this.ActualWidth, 0), new Point(this.ActualWidth, this.ActualHeight));
            }
            else
            {
                dc.DrawLine(pen, new Point(0, 0), new Point(this.ActualWidth, 0));
            }

            if (this.ActualMaximum <= this.ActualMinimum || this.Length <= 0)
            {
                return;
            }

            foreach (var tick in this.Ticks())
            {
                var text = Format(tick.ToString("G4", CultureInfo.CurrentCulture));
                double pos = this.PositionOf(tick, this.Length);
                if (vertical)
                {
                    double y = this.ActualHeight - pos;
                    dc.DrawLine(pen, new Point(this.ActualWidth - 4, y), new Point(this.ActualWidth, y));
                    dc.DrawText(text, new Point(this.ActualWidth - 6 - text.Width, y - (text.Height / 2)));
                }
                else
                {
                    dc.DrawLine(pen, new Point(pos, 0), new Point(pos, 4));
                    dc.DrawText(text, new Point(pos - (text.Width / 2), 4));
                }
            }

            if (this.Title != null)
            {
                var title = Format(this.Title.ToString());
                if (vertical)
                {
                    dc.PushTransform(new RotateTransform(-90, 0, 0));
                    dc.DrawText(title, new Point(-(this.ActualHeight + title.Width) / 2, 0));
                    dc.Pop();
                }
                else
                {
                    dc.DrawText(title, new Point((this.ActualWidth - title.Width) / 2, TitleSpace));
                }
            }
        }

        private FormattedText Format(string text)
        {
            // Tick labels and the title always use Segoe UI at size 11 in black. The toolkit
            // builds them as controls that can be styled through AxisLabelStyle and TitleStyle.
            return new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 11, Brushes.Black, 1.0);
        }
    }
}
