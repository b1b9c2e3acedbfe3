/*
 * Draws a dashed black crosshair across the whole layer through one map point given in real-world
 * coordinates. A CoordConverter maps that point to pixels; it is built from the layer's pixel
 * size, the visible real-world rectangle and the up heading. The converter stays null until
 * ViewCoordinatesReal first changes from Rect.Empty, and nothing is drawn until then. Resizing, a
 * new point and Update each redraw one horizontal and one vertical line into a shared
 * StreamGeometry.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Mapper.HelperCode;

namespace Mapper.Layers
{
    public class CrosshairsLayer : Grid
    {
        private readonly Path _path = new Path();
        private readonly StreamGeometry _geometry = new StreamGeometry();
        private Rect _viewCoordinatesReal = Rect.Empty;
        private CoordConverter _coordConverter;
        private Point _crosshairCoordinatesReal;

        public CrosshairsLayer(string name)
        {
            Name = name;
            // Dash pattern in stroke-thickness units: a dash 4 long, a gap of 1, a dot of 1 and a
            // gap of 1, giving a dash-dot line.
            var dashes = new DoubleCollection {4, 1, 1, 1};
            _path.Stroke = Brushes.Black;
            _path.StrokeThickness = 1;
            _path.StrokeDashArray = dashes;
            _path.Data = _geometry;
            Children.Add(_path);
            SizeChanged += crosshairsLayer_SizeChanged;
            // Clipping keeps the lines inside the layer, and with hit testing off, mouse input
            // goes to the elements beneath.
            ClipToBounds = true;
            IsHitTestVisible = false;
        }

        private void crosshairsLayer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The converter is rebuilt only when one already exists, so a resize before the first
            // view rectangle still draws nothing.
            if (_coordConverter != null)
                _coordConverter = new CoordConverter(new Rect(0,0,ActualWidth, ActualHeight), ViewCoordinatesReal, UpHeading);
            updateCrosshairLocation();
        }
        
        public double UpHeading { get; set; }

        public Rect ViewCoordinatesReal
        {
            get => _viewCoordinatesReal;
            set
            {
                // A new rectangle rebuilds the converter here, but a heading change alone is
                // applied only by Update or a resize.
                if (_viewCoordinatesReal != value)
                {
                    _viewCoordinatesReal = value;
                    _coordConverter = new CoordConverter(new Rect(0,0,ActualWidth, ActualHeight), ViewCoordinatesReal, UpHeading);
                }
            }
        }

        public Point CrosshairCoordinatesReal
        {
            get => _crosshairCoordinatesReal;
            set
            {
                // The update is skipped when the point is unchanged; Update redraws for a new view.
                if (_crosshairCoordinatesReal != value)
                {
                    _crosshairCoordinatesReal = value;
                    updateCrosshairLocation();
                }
            }
        }

        public void Update(Rect viewCoordinatesReal, Point crosshairCoordinatesReal, double upHeading)
        {
            // UpHeading is set first so that a converter built by the ViewCoordinatesReal setter
            // already uses the new heading.
            UpHeading = upHeading;
            ViewCoordinatesReal = viewCoordinatesReal;
            if (_coordConverter != null)
                _coordConverter = new CoordConverter(new Rect(0,0,ActualWidth, ActualHeight), ViewCoordinatesReal, UpHeading);
            // Writing the field skips the setter's equality check, so the redraw below always
            // runs.
            _crosshairCoordinatesReal = crosshairCoordinatesReal;
            updateCrosshairLocation();
        }

        private void updateCrosshairLocation()
        {
            if(_coordConverter == null)
                return;
                
            Point crosshairScreen = _coordConverter.RealToPixel_Point(CrosshairCoordinatesReal);

            // Opening the geometry replaces its earlier figures. A point that maps to pixel (120,
            // 80) on a 400×300 layer gives the lines (0,80)-(400,80) and (120,0)-(120,300).
            using (StreamGeometryContext sgc = _geometry.Open())
            {
                sgc.BeginFigure(new Point(0, crosshairScreen.Y), true, false);
                sgc.LineTo(new Point(ActualWidth, crosshairScreen.Y), true, true);
                sgc.BeginFigure(new Point(crosshairScreen.X, 0), true, false);
                sgc.LineTo(new Point(crosshairScreen.X, ActualHeight), true, true);
            }
            InvalidateVisual();
        }
    }
}
