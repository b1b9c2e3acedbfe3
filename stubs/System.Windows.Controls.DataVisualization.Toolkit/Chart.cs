// Stand-in for System.Windows.Controls.DataVisualization.Toolkit (WPF Toolkit charting), written for this project.
namespace System.Windows.Controls.DataVisualization.Charting
{
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows.Controls.DataVisualization.Charting.Primitives;

    /// <summary>
    /// A chart whose template holds an EdgePanel part "ChartArea": the axes go on its edges and the
    /// series fill its center.
    /// </summary>
    [TemplatePart(Name = "ChartArea", Type = typeof(EdgePanel))]
    public class Chart : Control
    {
        public static readonly DependencyProperty ChartAreaStyleProperty = DependencyProperty.Register(
            nameof(ChartAreaStyle), typeof(Style), typeof(Chart));

        public static readonly DependencyProperty PlotAreaStyleProperty = DependencyProperty.Register(
            nameof(PlotAreaStyle), typeof(Style), typeof(Chart));

        private EdgePanel chartArea;

        public Chart()
        {
            // Series and Axes hold only ColumnSeries and LinearAxis in this stub. The toolkit's
            // Chart keeps collections of any ISeries and IAxis.
            this.Series.CollectionChanged += (s, e) => this.Rebuild();
            this.Axes.CollectionChanged += (s, e) => this.Rebuild();
        }

        public Style ChartAreaStyle
        {
            get { return (Style)this.GetValue(ChartAreaStyleProperty); }
            set { this.SetValue(ChartAreaStyleProperty, value); }
        }

        public Style PlotAreaStyle
        {
            get { return (Style)this.GetValue(PlotAreaStyleProperty); }
            set { this.SetValue(PlotAreaStyleProperty, value); }
        }

        public ObservableCollection<ColumnSeries> Series { get; } = new ObservableCollection<ColumnSeries>();

        public ObservableCollection<LinearAxis> Axes { get; } = new ObservableCollection<LinearAxis>();

        internal LinearAxis XAxis => this.Axes.FirstOrDefault(a => a.Orientation == AxisOrientation.X);

        internal LinearAxis YAxis => this.Axes.FirstOrDefault(a => a.Orientation == AxisOrientation.Y);

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            this.chartArea?.Children.Clear();
            this.chartArea = this.GetTemplateChild("ChartArea") as EdgePanel;
            this.Rebuild();
        }

        private void Rebuild()
        {
            if (this.chartArea == null)
            {
                return;
            }

            foreach (var old in this.chartArea.Children.OfType<FrameworkElement>().Where(c => c is LinearAxis || c is ColumnSeries).ToList())
            {
                this.chartArea.Children.Remove(old);
            }

            foreach (var axis in this.Axes)
            {
                EdgePanel.SetEdge(axis, axis.Orientation == AxisOrientation.Y ? Edge.Left : Edge.Bottom);
                this.chartArea.Children.Add(axis);
            }

            foreach (var series in this.Series)
            {
                series.Owner = this;
                this.chartArea.Children.Add(series);
            }

            this.UpdateRanges();
        }

        /// <summary>
        /// Sets the axes to the data: X from the lowest column's left edge to the highest one's right
        /// edge, Y from zero to the tallest column rounded up to a tick.
        /// </summary>
        internal void UpdateRanges()
        {
            var points = this.Series.SelectMany(s => s.Points()).ToList();
            if (points.Count > 0)
            {
                double step = ColumnSeries.ColumnWidth(points.Select(p => p.X));
                SetRange(this.XAxis, points.Min(p => p.X), points.Max(p => p.X) + step, false);
                // When Axes has no X or Y axis, SetRange does nothing and ColumnSeries draws
                // nothing. The toolkit's series create default axes when the chart provides none.
                SetRange(this.YAxis, Math.Min(0, points.Min(p => p.Y)), Math.Max(0, points.Max(p => p.Y)), true);
            }

            foreach (var element in this.Axes.Cast<UIElement>().Concat(this.Series))
            {
                element.InvalidateVisual();
            }
        }

        private static void SetRange(LinearAxis axis, double min, double max, bool roundUp)
        {
            if (axis == null)
            {
                return;
            }

            if (max <= min)
            {
                max = min + 1;
            }

            if (roundUp)
            {
                double interval = LinearAxis.NiceInterval(max - min);
                max = Math.Ceiling(max / interval) * interval;
            }

            axis.ActualMinimum = min;
            axis.ActualMaximum = max;
        }
    }
}
