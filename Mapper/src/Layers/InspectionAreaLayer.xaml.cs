/*
 * Draws a closed, dashed blue outline of an inspection area whose corners are given in real-world
 * coordinates. A CoordConverter maps each corner to pixels; it is built from the layer's pixel
 * size, the view rectangle and the up heading. While the converter is still null, because no view
 * rectangle has been set, nothing is drawn. Setting the corner list, resizing or calling Update
 * rebuilds the converter where one exists and then rewrites the single StreamGeometry behind the
 * path.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Mapper.HelperCode;

namespace Mapper.Layers
{
    public class InspectionAreaLayer : Grid
    {
        private readonly Path _path = new Path();
        private readonly StreamGeometry _geometry = new StreamGeometry();
        private Rect _viewCoordinatesReal = Rect.Empty;
        private CoordConverter _coordConverter;

        private List<Point> _inspectionAreaCoordinatesReal;

        public InspectionAreaLayer(string name)
        {
            Name = name;
            // Dashes and gaps of equal length, 3 stroke-thickness units each.
            var dashes = new DoubleCollection {3, 3};
            _path.Stroke = Brushes.Blue;
            _path.StrokeThickness = 1;
            _path.StrokeDashArray = dashes;
            _path.Data = _geometry;
            Children.Add(_path);
            SizeChanged += inspectionAreaLayer_SizeChanged;
        }

        private void inspectionAreaLayer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_coordConverter != null)
                _coordConverter = new CoordConverter(new Rect(0, 0, ActualWidth, ActualHeight), ViewCoordinatesReal, UpHeading);
            updateInspectionArea();
        }

        public double UpHeading { get; set; }

        public Rect ViewCoordinatesReal
        {
            get => _viewCoordinatesReal;
            set
            {
                if (_viewCoordinatesReal != value)
                {
                    _viewCoordinatesReal = value;
                    _coordConverter = new CoordConverter(new Rect(0, 0, ActualWidth, ActualHeight), ViewCoordinatesReal, UpHeading);
                }
            }
        }

        public List<Point> InspectionAreaCoordinatesReal
        {
            get => _inspectionAreaCoordinatesReal;
            set
            {
                // There is no equality check, so assigning the same list again still redraws,
                // which shows any edits made to it in place.
                _inspectionAreaCoordinatesReal = value;
                updateInspectionArea();
            }
        }

        public void Update(Rect viewCoordinatesReal, List<Point> inspectionAreaCoordinatesReal, double upHeading)
        {
            // The heading is set before the rectangle so the setter's converter uses it, and the
            // explicit rebuild below also covers a rectangle that has not changed.
            UpHeading = upHeading;
            ViewCoordinatesReal = viewCoordinatesReal;
            if (_coordConverter != null)
                _coordConverter = new CoordConverter(new Rect(0, 0, ActualWidth, ActualHeight), ViewCoordinatesReal, UpHeading);
            InspectionAreaCoordinatesReal = inspectionAreaCoordinatesReal;
        }

        private void updateInspectionArea()
        {
            if (_coordConverter == null)
                return;

            var inspectionAreaScreen = new List<Point>();
            foreach (Point p in InspectionAreaCoordinatesReal)
            {
                inspectionAreaScreen.Add(_coordConverter.RealToPixel_Point(p));
            }

            // An empty list still opens the geometry, which erases any earlier outline.
            using (var sgc = _geometry.Open())
            {
                if (inspectionAreaScreen.Count > 0)
                {
                    // The figure is unfilled and closed, so the last corner joins back to the
                    // first. PolyLineTo gets the whole list including the start point, so the
                    // first segment has zero length.
                    sgc.BeginFigure(inspectionAreaScreen[0], false, true);
                    //connect the rest of the dots
                    sgc.PolyLineTo(inspectionAreaScreen, true, true);
                }
            }
            InvalidateVisual();
        }
    }
}
