/*
 * Draws guidance lines on a map layer as WPF paths, plus optional dashed offset lines on either
 * side of the line through the first two points of ABParameters.Key. A CoordConverter turns
 * real-world coordinates into pixels, using the layer's actual size, the visible rectangle and
 * UpHeading. No converter exists until ViewCoordinatesReal has been set once, and until then
 * nothing is drawn. After that, a change to ABParameters, ShowABLineOffsets, size or view (through
 * Update) rebuilds both geometries in updateABLines. The offset lines are clipped to
 * BoundaryCoordinatesReal, a rectangle built on demand from the area of interest or, without one,
 * from the view.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using MapLib;
using System.Windows;
using System.Windows.Controls;
using Mapper.HelperCode;
using System.Windows.Shapes;
using Shapes2DHelper;

namespace Mapper.Layers
{
    public class ABLinesLayer : Grid
    {
        public string LayerName { get; set; } = string.Empty;

        private Rect _viewCoordinatesReal = Rect.Empty;
        private CoordConverter _coordConverter;
        private Rect _aOICoordinatesReal = Rect.Empty;
        /// <summary>
        /// Cached corners of the clip polygon. An empty list means it is rebuilt on the next read,
        /// so the AOI and view setters clear it instead of computing it.
        /// </summary>
        private List<Point> _boundaryCoordinatesReal = new List<Point>();
        private bool _showABLineOffsets = false;
        /// <summary>
        /// Key holds the points that define the line, and the offset math reads Key[0] and Key[1].
        /// Value is the perpendicular spacing in real units. A null Key disables drawing.
        /// </summary>
        private KeyValuePair<Point[], double> _aBParameters;

        private readonly System.Windows.Shapes.Path _path = new Path();
        private readonly System.Windows.Shapes.Path _pathBack = new Path();
        private readonly System.Windows.Shapes.Path _pathOffset = new Path();
        private readonly System.Windows.Shapes.Path _pathOffsetBack = new Path();
        /// <summary>
        /// Each geometry is shared by two paths: a wide, faint white stroke under a thin coloured
        /// one, which gives every line a light outline against the map beneath.
        /// </summary>
        private readonly System.Windows.Media.StreamGeometry _geometry = new System.Windows.Media.StreamGeometry();
        private readonly System.Windows.Media.StreamGeometry _geometryOffsets = new System.Windows.Media.StreamGeometry();

        public ABLinesLayer(string name)
        {
            LayerName = name;

            _path.Stroke = Brushes.Black;
            _path.StrokeThickness = 1;
            _path.Opacity = 0.7;
            _path.Data = _geometry;

            _pathBack.Stroke = Brushes.White;
            _pathBack.Opacity = 0.2;
            _pathBack.StrokeThickness = 3;
            _pathBack.Data = _geometry;

            // WPF scales dash entries by StrokeThickness, so the red path gets dashes 1 unit long
            // with 10-unit gaps. The same collection on the 3-unit back path gives 3 and 30.
            var dashArray = new System.Windows.Media.DoubleCollection(new double[] { 1d, 10d });
            _pathOffset.Stroke = Brushes.Red;
            _pathOffset.Opacity = 0.9;
            _pathOffset.StrokeThickness = 1;
            _pathOffset.StrokeDashArray = dashArray;
            _pathOffset.StrokeDashOffset = 0d;
            _pathOffset.Data = _geometryOffsets;

            _pathOffsetBack.Stroke = Brushes.White;
            _pathOffsetBack.Opacity = 0.2;
            _pathOffsetBack.StrokeThickness = 3;
            _pathOffsetBack.StrokeDashArray = dashArray;
            _pathOffsetBack.StrokeDashOffset = 0d;
            _pathOffsetBack.Data = _geometryOffsets;

            // Grid children render in insertion order, so the offset lines sit beneath the main
            // line and each outline sits beneath its stroke.
            this.Children.Add(_pathOffsetBack);
            this.Children.Add(_pathOffset);
            this.Children.Add(_pathBack);
            this.Children.Add(_path);

            this.SizeChanged += aBLinesLayer_SizeChanged;
        }

        private void aBLinesLayer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // This only refreshes an existing converter. The first one is created by the
            // ViewCoordinatesReal setter, so a resize before any view is set draws nothing.
            if (_coordConverter != null)
                _coordConverter = new CoordConverter(new Rect(0, 0, this.ActualWidth, this.ActualHeight), this.ViewCoordinatesReal, this.UpHeading);
            updateABLines();
        }

        /// <summary>
        /// Setting this redraws at once, even when the value is unchanged.
        /// </summary>
        public bool ShowABLineOffsets
        {
            get { return _showABLineOffsets; }
            set
            {
                _showABLineOffsets = value;
                updateABLines();
            }
        }

        #region helper properties

        public double UpHeading { get; set; }

        public Rect ViewCoordinatesReal
        {
            get { return _viewCoordinatesReal; }
            set
            {
                // An equal rect is ignored and leaves the converter untouched. Update rebuilds the
                // converter anyway, so a new heading or size still applies.
                if (_viewCoordinatesReal != value)
                {
                    _viewCoordinatesReal = value;
                    // Without an AOI the boundary follows the view, so its cached corners are
                    // dropped and regenerated from the new view.
                    if (_aOICoordinatesReal == Rect.Empty)
                        _boundaryCoordinatesReal = new List<Point>();
                    // The converter is built here (and rebuilt on resize and in Update), from the
                    // current ActualWidth, ActualHeight and UpHeading, so UpHeading must be set
                    // before this property, as Update does.
                    _coordConverter = new CoordConverter(new Rect(0,0,this.ActualWidth, this.ActualHeight), this.ViewCoordinatesReal, this.UpHeading);
                }
            }
        }

        public Rect AOICoordinatesReal
        {
            get { return _aOICoordinatesReal; }
            set
            {
                if (_aOICoordinatesReal != value)
                {
                    _aOICoordinatesReal = value;
                    _boundaryCoordinatesReal = new List<Point>();//by invalidating so getter generates
                }
            }
        }

        public List<Point> BoundaryCoordinatesReal //simple getter off AOICoords
        {
            get
            {
                if (_boundaryCoordinatesReal.Count == 0) //lazy evaluated
                {
                    if (AOICoordinatesReal != Rect.Empty)
                    {
                        // Corners run (X,Y), (X,Y+H), (X+W,Y+H), (X+W,Y). For example, a 10×5 rect
                        // at (0,0) gives (0,0), (0,5), (10,5), (10,0).
                        _boundaryCoordinatesReal =
                            new List<Point>()
                            {
                                new Point(AOICoordinatesReal.X,AOICoordinatesReal.Y),
                                new Point(AOICoordinatesReal.X,AOICoordinatesReal.Y+AOICoordinatesReal.Height),
                                new Point(AOICoordinatesReal.X+AOICoordinatesReal.Width,AOICoordinatesReal.Y+AOICoordinatesReal.Height),
                                new Point(AOICoordinatesReal.X+AOICoordinatesReal.Width,AOICoordinatesReal.Y)
                            };
                    }
                    else //just use view if no AOI
                    {
                        _boundaryCoordinatesReal =
                            new List<Point>()
                            {
                                new Point(ViewCoordinatesReal.X,ViewCoordinatesReal.Y),
                                new Point(ViewCoordinatesReal.X,ViewCoordinatesReal.Y+ViewCoordinatesReal.Height),
                                new Point(ViewCoordinatesReal.X+ViewCoordinatesReal.Width,ViewCoordinatesReal.Y+ViewCoordinatesReal.Height),
                                new Point(ViewCoordinatesReal.X+ViewCoordinatesReal.Width,ViewCoordinatesReal.Y)
                            };
                    }
                }
                return _boundaryCoordinatesReal;
            }
            // Assigning an empty list makes the next read regenerate the corners from the AOI or
            // the view.
            set
            {
                if (_boundaryCoordinatesReal != value)
                {
                    _boundaryCoordinatesReal = value;
                }
            }

        }

        public KeyValuePair<Point[], double> ABParameters
        {
            get
            {
                return _aBParameters;
            }
            set
            {
                // Redraws on every assignment, with no equality check.
                _aBParameters = value;
                updateABLines();
            }
        }

        #endregion

        /// <summary>
        /// UpHeading is set before the view, so a converter built by the view setter already uses
        /// the new heading.
        /// </summary>
        public void Update(Rect viewCoordinatesReal, double upHeading)
        {
            this.UpHeading = upHeading;
            ViewCoordinatesReal = viewCoordinatesReal;
            // Rebuilt even if the view setter just did so, so that a heading or size change takes
            // effect when the view rect is unchanged.
            if (_coordConverter != null)
                _coordConverter = new CoordConverter(new Rect(0, 0, this.ActualWidth, this.ActualHeight), this.ViewCoordinatesReal, this.UpHeading);
            updateABLines();
        }

        public void Update(Rect viewCoordinatesReal, KeyValuePair<Point[], double> aBParameters, double upHeading)
        {
            this.UpHeading = upHeading;
            ViewCoordinatesReal = viewCoordinatesReal;
            if (_coordConverter != null)
                _coordConverter = new CoordConverter(new Rect(0, 0, this.ActualWidth, this.ActualHeight), this.ViewCoordinatesReal, this.UpHeading);
            // Assigned last because its setter calls updateABLines, which must see the new
            // converter, so no separate redraw is needed here.
            ABParameters = aBParameters;
        }

        private void updateABLines()
        {
            // Without a converter nothing can be mapped to pixels, and without a Key there is
            // nothing to draw. In either case both geometries keep their previous contents.
            if (_coordConverter == null || ABParameters.Key == null)
                return;

            var aBLines = AbLines.GetAbLinesFromAbLinesDefinition(ABParameters, AOICoordinatesReal);

            using (var ctx = _geometry.Open())
            {
                _geometry.Clear();
                foreach (var aBLine in aBLines)
                {
                    var aBLinePixels = new List<Point>();

                    // Every point is converted, but only the first two are drawn, as a single
                    // segment. Lines with fewer than two points are skipped.
                    if (aBLine.Count > 1) // do start-end
                    {
                        foreach (Point pt in aBLine)
                        {
                            aBLinePixels.Add(_coordConverter.RealToPixel_Point(pt));
                        }

                        // Figures are unfilled, and LineTo strokes the segment with a smooth join.
                        ctx.BeginFigure(aBLinePixels[0], false, true);
                        ctx.LineTo(aBLinePixels[1], true, true);
                    }
                }
            }

            using (var ctx = _geometryOffsets.Open())
            {
                _geometryOffsets.Clear();

                if (ShowABLineOffsets)
                {
                    // Slope m and intercept b of the line through Key[0] and Key[1], used to place
                    // the offset lines parallel to it.
                    double slope = (ABParameters.Key[1].Y - ABParameters.Key[0].Y) / (ABParameters.Key[1].X - ABParameters.Key[0].X);
                    double intercept = ABParameters.Key[0].Y - slope * ABParameters.Key[0].X;
                    double spacing = System.Math.Sqrt((ABParameters.Value * ABParameters.Value) * (slope * slope + 1));
                    // Shifting by ±spacing/2 places the offset lines d/2 either side of the AB
                    // line. Each offset line is sampled at the view's left and right edges to get
                    // two defining points.
                    double yLeft = slope * ViewCoordinatesReal.X + intercept + spacing / 2;
                    double yRight = slope * (ViewCoordinatesReal.X + ViewCoordinatesReal.Width) + intercept + spacing / 2;
                    double yLeftNeg = yLeft - spacing;
                    double yRightNeg = yRight - spacing;

                    List<Point> points;
                    // An offset line is drawn only when it crosses the boundary at exactly two
                    // points, and is otherwise left out.
                    points = PolygonMath.PointsWhereLineIntersectsPolygon(new Point(ViewCoordinatesReal.X, yLeft), new Point(ViewCoordinatesReal.X + ViewCoordinatesReal.Width, yRight), BoundaryCoordinatesReal);
                    if (points.Count == 2)
                    {
                        ctx.BeginFigure(_coordConverter.RealToPixel_Point(points[0]), false, true);
                        ctx.LineTo(_coordConverter.RealToPixel_Point(points[1]), true, true);
                    }
                    points = PolygonMath.PointsWhereLineIntersectsPolygon(new Point(ViewCoordinatesReal.X, yLeftNeg), new Point(ViewCoordinatesReal.X + ViewCoordinatesReal.Width, yRightNeg), BoundaryCoordinatesReal);
                    if (points.Count == 2)
                    {
                        ctx.BeginFigure(_coordConverter.RealToPixel_Point(points[0]), false, true);
                        ctx.LineTo(_coordConverter.RealToPixel_Point(points[1]), true, true);
                    }
                }
                
            }
            
            // Requests a re-render once both geometries have been rebuilt.
            this.InvalidateVisual();
        }
    }
}
