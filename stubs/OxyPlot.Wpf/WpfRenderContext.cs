// Stand-in for OxyPlot.Wpf (the WPF views of OxyPlot), written for this project.
namespace OxyPlot.Wpf
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Media;
    using HorizontalAlignment = OxyPlot.HorizontalAlignment;
    using VerticalAlignment = OxyPlot.VerticalAlignment;

    /// <summary>
    /// Draws what OxyPlot.Core renders onto a WPF DrawingContext; without a context it only measures text.
    /// </summary>
    internal class WpfRenderContext : RenderContextBase
    {
        private readonly DrawingContext dc;

        public WpfRenderContext(DrawingContext dc)
        {
            this.dc = dc;
            this.RendersToScreen = true;
        }

        /// <summary>
        /// The aliased flag is ignored here and in DrawPolygon, so edges are always anti-aliased,
        /// whereas OxyPlot.Wpf's canvas renderer switches to aliased edges when it is set.
        /// </summary>
        public override void DrawLine(IList<ScreenPoint> points, OxyColor stroke, double thickness, double[] dashArray, LineJoin lineJoin, bool aliased)
        {
            this.DrawFigure(points, false, OxyColors.Undefined, stroke, thickness, dashArray, lineJoin);
        }

        public override void DrawPolygon(IList<ScreenPoint> points, OxyColor fill, OxyColor stroke, double thickness, double[] dashArray, LineJoin lineJoin, bool aliased)
        {
            this.DrawFigure(points, true, fill, stroke, thickness, dashArray, lineJoin);
        }

        public override void DrawText(ScreenPoint p, string text, OxyColor fill, string fontFamily, double fontSize, double fontWeight, double rotate, HorizontalAlignment halign, VerticalAlignment valign, OxySize? maxSize)
        {
            if (this.dc == null || string.IsNullOrEmpty(text) || !fill.IsVisible())
            {
                return;
            }

            var ft = Format(text, fontFamily, fontSize, fontWeight, ToBrush(fill));
            if (maxSize.HasValue && maxSize.Value.Width > 0 && maxSize.Value.Height > 0)
            {
                ft.MaxTextWidth = maxSize.Value.Width;
                ft.MaxTextHeight = maxSize.Value.Height;
            }

            double dx = halign == HorizontalAlignment.Center ? -ft.Width / 2 : halign == HorizontalAlignment.Right ? -ft.Width : 0;
            double dy = valign == VerticalAlignment.Middle ? -ft.Height / 2 : valign == VerticalAlignment.Bottom ? -ft.Height : 0;
            this.dc.PushTransform(new TranslateTransform(p.X, p.Y));
            this.dc.PushTransform(new RotateTransform(rotate));
            this.dc.DrawText(ft, new Point(dx, dy));
            this.dc.Pop();
            this.dc.Pop();
        }

        public override OxySize MeasureText(string text, string fontFamily, double fontSize, double fontWeight)
        {
            if (string.IsNullOrEmpty(text))
            {
                return OxySize.Empty;
            }

            var ft = Format(text, fontFamily, fontSize, fontWeight, Brushes.Black);
            return new OxySize(ft.Width, ft.Height);
        }

        private static FormattedText Format(string text, string fontFamily, double fontSize, double fontWeight, Brush brush)
        {
            var weight = fontWeight >= 1 && fontWeight <= 999 ? FontWeight.FromOpenTypeWeight((int)fontWeight) : FontWeights.Normal;
            var typeface = new Typeface(new FontFamily(fontFamily ?? "Segoe UI"), FontStyles.Normal, weight, FontStretches.Normal);
            return new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, fontSize > 0 ? fontSize : 12, brush, 1.0);
        }

        private void DrawFigure(IList<ScreenPoint> points, bool closed, OxyColor fill, OxyColor stroke, double thickness, double[] dashArray, LineJoin lineJoin)
        {
            if (this.dc == null || points == null || points.Count < 2)
            {
                return;
            }

            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                ctx.BeginFigure(new Point(points[0].X, points[0].Y), closed && fill.IsVisible(), closed);
                for (int i = 1; i < points.Count; i++)
                {
                    ctx.LineTo(new Point(points[i].X, points[i].Y), true, false);
                }
            }

            geometry.Freeze();
            Pen pen = null;
            if (stroke.IsVisible() && thickness > 0)
            {
                pen = new Pen(ToBrush(stroke), thickness)
                {
                    LineJoin = lineJoin == LineJoin.Round ? PenLineJoin.Round : lineJoin == LineJoin.Bevel ? PenLineJoin.Bevel : PenLineJoin.Miter
                };
                if (dashArray != null && dashArray.Length > 0)
                {
                    var dashes = new DoubleCollection();
                    foreach (var d in dashArray)
                    {
                        dashes.Add(d / thickness);
                    }

                    pen.DashStyle = new DashStyle(dashes, 0);
                }
            }

            this.dc.DrawGeometry(closed && fill.IsVisible() ? ToBrush(fill) : null, pen, geometry);
        }

        internal static Brush ToBrush(OxyColor c)
        {
            var brush = new SolidColorBrush(Color.FromArgb(c.A, c.R, c.G, c.B));
            brush.Freeze();
            return brush;
        }
    }
}
