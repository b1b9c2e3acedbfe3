/*
 * A WPF canvas that paints one raster image at its real-world envelope. Update stores the view
 * rectangle and up heading. SizeChanged and OnRender rebuild a CoordConverter from those values
 * and the current render size, and OnRender maps the envelope through it to a pixel rectangle and
 * draws the image there.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Mapper.HelperCode;


namespace Mapper.Layers
{
    public class LayerRaster : Canvas
    {
        #region Private Fields

        /// <summary>
        /// Stays Rect.Empty until the first Update; while it does, no converter is built and
        /// nothing is drawn.
        /// </summary>
        private Rect _viewCoordinatesReal = Rect.Empty;
        private CoordConverter _coordConverter;

        #endregion

        #region Public Properties

        public string LayerName { get; set; } = string.Empty;
        public Rect Envelope { get; set; } = Rect.Empty;

        #endregion

        public LayerRaster(string name)
        {
            LayerName = name;
            SizeChanged += layerRaster_SizeChanged;
        }

        void layerRaster_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_viewCoordinatesReal != Rect.Empty)
            {
                _coordConverter = new CoordConverter(new Rect(0, 0, RenderSize.Width, RenderSize.Height), _viewCoordinatesReal, UpHeading);
            }
        }

        protected override void OnRender(DrawingContext dc)
        {
            if (_viewCoordinatesReal != Rect.Empty)
            {
                _coordConverter = new CoordConverter(new Rect(0, 0, RenderSize.Width, RenderSize.Height), _viewCoordinatesReal, UpHeading);
            }

            if (RasterBitmap != null && _coordConverter != null)
            {
                // Nearest-neighbour scaling keeps each raster cell a hard-edged block when the
                // image is stretched, instead of blending it with its neighbours.
                VisualBitmapScalingMode = BitmapScalingMode.NearestNeighbor;
                var rect = _coordConverter.RealToPixel_Rect(Envelope);
                dc.DrawImage(RasterBitmap, rect);
            }

            base.OnRender(dc);
        }

        public double UpHeading { get; set; }

        public ImageSource RasterBitmap { get; set; }

        /// <summary>
        /// Real-world width of one image unit: a 500 m envelope with an image 1000 wide gives 0.5.
        /// It throws NullReferenceException until SetRasterData supplies a bitmap.
        /// </summary>
        public double PixelSize => Envelope.Width / RasterBitmap.Width;

        public void SetRasterData(Rect coordsReal, ImageSource bitmap)
        {
            Envelope = coordsReal;
            RasterBitmap = bitmap;
            InvalidateVisual();
        }

        public void Update(Rect viewCoordinatesReal, double upHeading)
        {
            if (viewCoordinatesReal != _viewCoordinatesReal || UpHeading != upHeading)
            {
                UpHeading = upHeading;
                _viewCoordinatesReal = viewCoordinatesReal;
                // With no render size yet, the new view is still stored, so the SizeChanged
                // handler builds the converter once the canvas is laid out.
                if ((RenderSize.Width == 0) || (RenderSize.Height == 0)) { return; }
                _coordConverter = new CoordConverter(new Rect(0, 0, RenderSize.Width, RenderSize.Height), _viewCoordinatesReal, UpHeading);
                InvalidateVisual();
            }
        }
    }
}
