// Stand-in for OxyPlot.Wpf (the WPF views of OxyPlot), written for this project.
namespace OxyPlot.Wpf
{
    using System.IO;
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;

    /// <summary>Renders a model to a PNG file through WPF.</summary>
    public static class PngExporter
    {
        public static void Export(IPlotModel model, string fileName, int width, int height)
        {
            model.Update(true);
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                var background = ((PlotModel)model).Background;
                dc.DrawRectangle(background.IsVisible() ? WpfRenderContext.ToBrush(background) : Brushes.White, null, new Rect(0, 0, width, height));
                model.Render(new WpfRenderContext(dc), width, height);
            }

            // The image is always rendered at 96 DPI; OxyPlot.Wpf's PngExporter has a Resolution
            // setting for this.
            var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var stream = File.Create(fileName))
            {
                encoder.Save(stream);
            }
        }
    }

    /// <summary>OxyPlot.Core's SVG exporter, measuring text with WPF.</summary>
    public class SvgExporter : OxyPlot.SvgExporter
    {
        public SvgExporter()
        {
            this.TextMeasurer = new WpfRenderContext(null);
        }

        public void ExportToFile(IPlotModel model, string fileName)
        {
            using (var stream = File.Create(fileName))
            {
                this.Export(model, stream);
            }
        }
    }
}
