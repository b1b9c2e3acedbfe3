// Stand-in for System.Windows.Controls.DataVisualization.Toolkit (WPF Toolkit charting), written for this project.
namespace System.Windows.Controls.DataVisualization.Charting.Primitives
{
    /// <summary>Where a child of an <see cref="EdgePanel"/> goes.</summary>
    public enum Edge
    {
        Center,
        Left,
        Top,
        Right,
        Bottom,
    }

    /// <summary>
    /// Lays children out along its edges (axes) around a center area that all Center children fill.
    /// </summary>
    public class EdgePanel : Panel
    {
        public static readonly DependencyProperty EdgeProperty = DependencyProperty.RegisterAttached(
            "Edge", typeof(Edge), typeof(EdgePanel),
            new FrameworkPropertyMetadata(Edge.Center, FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsParentArrange));

        public static Edge GetEdge(UIElement element) => (Edge)element.GetValue(EdgeProperty);

        public static void SetEdge(UIElement element, Edge edge) => element.SetValue(EdgeProperty, edge);

        protected override Size MeasureOverride(Size availableSize)
        {
            var edges = this.MeasureEdges(availableSize);
            var center = new Size(
                Math.Max(0, availableSize.Width - edges.Left - edges.Right),
                Math.Max(0, availableSize.Height - edges.Top - edges.Bottom));
            foreach (UIElement child in this.Children)
            {
                if (GetEdge(child) == Edge.Center)
                {
                    child.Measure(center);
                }
            }

            return new Size(
                double.IsInfinity(availableSize.Width) ? edges.Left + edges.Right : availableSize.Width,
                double.IsInfinity(availableSize.Height) ? edges.Top + edges.Bottom : availableSize.Height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var edges = this.MeasureEdges(finalSize);
            var center = new Rect(
                edges.Left,
                edges.Top,
                Math.Max(0, finalSize.Width - edges.Left - edges.Right),
                Math.Max(0, finalSize.Height - edges.Top - edges.Bottom));
            foreach (UIElement child in this.Children)
            {
                switch (GetEdge(child))
                {
                    case Edge.Left:
                        child.Arrange(new Rect(0, center.Top, edges.Left, center.Height));
                        break;
                    case Edge.Right:
                        child.Arrange(new Rect(center.Right, center.Top, edges.Right, center.Height));
                        break;
                    case Edge.Top:
                        child.Arrange(new Rect(center.Left, 0, center.Width, edges.Top));
                        break;
                    case Edge.Bottom:
                        child.Arrange(new Rect(center.Left, center.Bottom, center.Width, edges.Bottom));
                        break;
                    default:
                        child.Arrange(center);
                        break;
                }
            }

            return finalSize;
        }

        /// <summary>The widths of the left and right children and the heights of the top and bottom ones.</summary>
        private Thickness MeasureEdges(Size size)
        {
            var edges = new Thickness();
            foreach (UIElement child in this.Children)
            {
                var edge = GetEdge(child);
                if (edge == Edge.Left || edge == Edge.Right)
                {
                    child.Measure(new Size(double.PositiveInfinity, size.Height));
                    if (edge == Edge.Left) edges.Left = Math.Max(edges.Left, child.DesiredSize.Width);
                    else edges.Right = Math.Max(edges.Right, child.DesiredSize.Width);
                }
                else if (edge == Edge.Top || edge == Edge.Bottom)
                {
                    child.Measure(new Size(size.Width, double.PositiveInfinity));
                    if (edge == Edge.Top) edges.Top = Math.Max(edges.Top, child.DesiredSize.Height);
                    else edges.Bottom = Math.Max(edges.Bottom, child.DesiredSize.Height);
                }
            }

            return edges;
        }
    }
}
