/*
 * Draws one or more selection outlines as marching black dashes over a solid white line, mapping
 * each shape's real-world points to pixels through a CoordConverter. The layer keeps the heading
 * its converter was built with, so setting the view rectangle also rebuilds the converter when
 * only the heading has changed. Shapes arrive either as a whole list through Update or one at a
 * time through Add. Each redraw rewrites one StreamGeometry shared by both paths, with one closed
 * figure per shape.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System;
using System.Windows.Threading;
using Mapper.HelperCode;

namespace Mapper.Layers
{
    public class SelectionLayer : Grid
    {
        private readonly Path _path = new Path();
        private readonly Path _pathBack = new Path();
        private readonly StreamGeometry _geometry = new StreamGeometry();
        private Rect _viewCoordinatesReal = Rect.Empty;
        private CoordConverter _coordConverter;
        /// <summary>
        /// The heading the current converter was built with, compared against UpHeading to decide
        /// whether to rebuild it.
        /// </summary>
        private double _converterHeading;
        private readonly DispatcherTimer _timer;

        private List<List<Point>> _selectionCoordinatesReal;

        public SelectionLayer(string name)
        {
            Name = name;
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            // Flipping the offset between 4 and 0 against the 4-on, 4-off pattern swaps dashes and
            // gaps every half second.
            _timer.Tick += (s, e) => _path.StrokeDashOffset = _path.StrokeDashOffset == 4 ? 0 : 4;
            DoubleCollection dashArray = new DoubleCollection();
            dashArray.Add(4);
            dashArray.Add(4);
            _path.Stroke = Brushes.Black;
            _path.StrokeThickness = 1;
            _path.StrokeDashArray = dashArray;
            _path.StrokeDashOffset = 4;
            _path.Data = _geometry;
            _pathBack.Stroke = Brushes.White;
            _pathBack.StrokeThickness = 1;
            _pathBack.Data = _geometry;
            // The white path is added first, so it lies under the black dashes and fills their
            // gaps with white.
            Children.Add(_pathBack);
            Children.Add(_path);
            SizeChanged += selectionLayer_SizeChanged;
        }
        
        private void selectionLayer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A resize builds a converter whenever a view rectangle exists, even if none existed
            // before.
            if (!_viewCoordinatesReal.IsEmpty)
            {
                _converterHeading = UpHeading;
                _coordConverter = new CoordConverter(new Rect(0, 0, ActualWidth, ActualHeight), _viewCoordinatesReal, UpHeading);
            }
            updateSelectionLocation();
        }

        /// <summary>
        /// True for a non-null list holding at least one shape; the shapes themselves may still
        /// have no points.
        /// </summary>
        public bool SelectionExists =>  SelectionCoordinatesReal != null && SelectionCoordinatesReal.Count > 0;

        public double UpHeading { get; set; }

        public Rect ViewCoordinatesReal
        {
            get => _viewCoordinatesReal;
            set
            {
                // The converter is rebuilt for a new rectangle, or for a heading that differs from
                // the one it was built with, such as a turn from 0 to 90 with the same rectangle.
                if (_viewCoordinatesReal != value || _converterHeading != UpHeading)
                {
                    _viewCoordinatesReal = value;
                    _converterHeading = UpHeading;
                    _coordConverter = new CoordConverter(new Rect(0, 0, ActualWidth, ActualHeight), ViewCoordinatesReal, UpHeading);
                }
            }
        }

        public List<List<Point>> SelectionCoordinatesReal
        {
            get => _selectionCoordinatesReal;
            set
            {
                if (_selectionCoordinatesReal != value)
                {
                    _selectionCoordinatesReal = value;
                    _timer.Start();
                    updateSelectionLocation();
                }
            }
        }

        public void Add(Rect viewCoordinatesReal, double upHeading, List<Point> selectionCoordinatesReal)
        {
            UpHeading = upHeading;
            ViewCoordinatesReal = viewCoordinatesReal;
            // An empty or missing list is replaced through the setter, which starts the animation
            // and redraws.
            if (SelectionCoordinatesReal == null || SelectionCoordinatesReal.Count == 0)
            {
                SelectionCoordinatesReal = new List<List<Point>> {selectionCoordinatesReal}; //new selection 
            }
            else
            {
                // Appending in place leaves the list reference unchanged, so the setter would not
                // notice; the redraw is therefore called directly.
                SelectionCoordinatesReal.Add(selectionCoordinatesReal); //new selection added to the list, need to update
                updateSelectionLocation();
            }
        }

        public void Update(Rect viewCoordinatesReal, double upHeading)
        {
            UpHeading = upHeading;
            ViewCoordinatesReal = viewCoordinatesReal;
            updateSelectionLocation();
        }

        public void Update(Rect viewCoordinatesReal, double upHeading, List<List<Point>> selectionCoordinatesReal)
        {
            UpHeading = upHeading;
            ViewCoordinatesReal = viewCoordinatesReal;
            SelectionCoordinatesReal = selectionCoordinatesReal; //include the full shape
        }

        private void updateSelectionLocation()
        {
            // A null selection erases the drawing even without a converter. With a selection but
            // no converter, the earlier drawing stays on screen.
            if (_coordConverter == null || SelectionCoordinatesReal == null)
            {
                if (SelectionCoordinatesReal == null)
                    _geometry.Clear();
                return;
            }

            using (StreamGeometryContext sgc = _geometry.Open())
            {
                // Every shape must hold at least one point, since its first point starts the
                // figure.
                foreach(var selectionCoordinateList in SelectionCoordinatesReal) //add each selection shape to the StreamGeometry
                { 
                var selectionScreen = new List<Point>();
                    foreach (Point p in selectionCoordinateList)
                    {
                        selectionScreen.Add(_coordConverter.RealToPixel_Point(p));
                    }
                    // The figure is unfilled and closed, so each outline joins its last point back
                    // to its first.
                    sgc.BeginFigure(selectionScreen[0], false, true);
                    //connect the rest of the dots
                    sgc.PolyLineTo(selectionScreen, true, true);
                }
            }
            InvalidateVisual();
        }
    }
}
