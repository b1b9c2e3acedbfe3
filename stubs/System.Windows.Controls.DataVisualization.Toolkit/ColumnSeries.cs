// Stand-in for System.Windows.Controls.DataVisualization.Toolkit (WPF Toolkit charting), written for this project.
namespace System.Windows.Controls.DataVisualization.Charting
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Globalization;
    using System.Linq;
    using System.Windows.Data;
    using System.Windows.Media;

    /// <summary>
    /// Draws one column per item of ItemsSource; a column spans from its independent value to the
    /// next value step, its height is the dependent value.
    /// </summary>
    public class ColumnSeries : FrameworkElement
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
            nameof(ItemsSource), typeof(IEnumerable), typeof(ColumnSeries), new PropertyMetadata(null, OnItemsSourceChanged));

        private static readonly DependencyProperty EvaluatedProperty = DependencyProperty.RegisterAttached(
            "Evaluated", typeof(object), typeof(ColumnSeries));

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)this.GetValue(ItemsSourceProperty); }
            set { this.SetValue(ItemsSourceProperty, value); }
        }

        public Binding IndependentValueBinding { get; set; }

        public Binding DependentValueBinding { get; set; }

        internal Chart Owner { get; set; }

        internal static double ColumnWidth(IEnumerable<double> xs)
        {
            var sorted = xs.Distinct().OrderBy(x => x).ToList();
            return sorted.Count > 1 ? (sorted[sorted.Count - 1] - sorted[0]) / (sorted.Count - 1) : 1;
        }

        internal List<Point> Points()
        {
            var points = new List<Point>();
            if (this.ItemsSource != null)
            {
                foreach (var item in this.ItemsSource)
                {
                    points.Add(new Point(Evaluate(this.IndependentValueBinding, item), Evaluate(this.DependentValueBinding, item)));
                }
            }

            return points;
        }

        protected override void OnRender(DrawingContext dc)
        {
            var xAxis = this.Owner?.XAxis;
            var yAxis = this.Owner?.YAxis;
            if (xAxis == null || yAxis == null || this.ActualWidth <= 0 || this.ActualHeight <= 0)
            {
                return;
            }

            if (yAxis.ShowGridLines)
            {
                var gridPen = new Pen(Brushes.LightGray, 1);
                foreach (var tick in yAxis.Ticks())
                {
                    double y = this.ActualHeight - yAxis.PositionOf(tick, this.ActualHeight);
                    dc.DrawLine(gridPen, new Point(0, y), new Point(this.ActualWidth, y));
                }
            }

            dc.PushClip(new RectangleGeometry(new Rect(this.RenderSize)));
            var points = this.Points();
            double step = ColumnWidth(points.Select(p => p.X));
            double zero = this.ActualHeight - yAxis.PositionOf(0, this.ActualHeight);
            foreach (var p in points)
            {
                double left = xAxis.PositionOf(p.X, this.ActualWidth);
                double right = xAxis.PositionOf(p.X + step, this.ActualWidth);
                double top = this.ActualHeight - yAxis.PositionOf(p.Y, this.ActualHeight);
                // Every column is filled SteelBlue with a thin white outline. The toolkit instead
                // draws each column as a data point control whose look comes from the chart's
                // Palette and styles.
                dc.DrawRectangle(Brushes.SteelBlue, new Pen(Brushes.White, 0.5), new Rect(new Point(left, zero), new Point(right, top)));
            }

            dc.Pop();
        }

        private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var series = (ColumnSeries)d;
            if (e.OldValue is INotifyCollectionChanged oldItems)
            {
                oldItems.CollectionChanged -= series.ItemsChanged;
            }

            if (e.NewValue is INotifyCollectionChanged newItems)
            {
                newItems.CollectionChanged += series.ItemsChanged;
            }

            series.Owner?.UpdateRanges();
        }

        private void ItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            this.Owner?.UpdateRanges();
        }

        /// <summary>Reads a value of an item through a binding (the item itself without one).</summary>
        private static double Evaluate(Binding binding, object item)
        {
            if (binding == null)
            {
                return Convert.ToDouble(item, CultureInfo.InvariantCulture);
            }

            var target = new DependencyObject();
            BindingOperations.SetBinding(target, EvaluatedProperty, new Binding
            {
                Path = binding.Path,
                Converter = binding.Converter,
                ConverterParameter = binding.ConverterParameter,
                Source = item,
            });
            return Convert.ToDouble(target.GetValue(EvaluatedProperty), CultureInfo.InvariantCulture);
        }
    }
}
