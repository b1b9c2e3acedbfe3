/*
 * Draws one or more polylines, given in real map coordinates, as a single stroked Path inside a
 * grid. A coordinate converter maps every vertex to pixels; it is built from the grid's pixel
 * size, the visible real rectangle and the up heading. It is null until ViewCoordinatesReal is
 * first set, and redraws do nothing before then. Each redraw writes all polylines into one
 * StreamGeometry, freezes it and leaves it attached to the Path.
 */
using Mapper.HelperCode;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Mapper.Layers
{
    public class VectorLayer : Grid
    {
        #region properties

        private readonly Path _path = new Path();

        /// <summary>
        /// Replaced by a new instance on each redraw after the first, because a frozen geometry
        /// cannot be reopened.
        /// </summary>
        private StreamGeometry _geometry = new StreamGeometry();

        public string LayerName { get; set; }
        public double UpHeading { get; set; }

        private Color _pathColor = Colors.Black;

        private double _strokeThickness = 1;

        private Rect _viewCoordinatesReal = Rect.Empty;
        private CoordConverter _coordConverter;
        private List<List<Point>> _drawPathCoordinatesReal;

        /// <summary>
        /// Bounding box of all vertices in real coordinates: (1,2) and (4,6) give X 1, Y 2, width
        /// 3, height 4; Rect.Empty when there are no polylines. At least one vertex is needed
        /// overall, since all-empty polylines leave the minima above the maxima and a negative
        /// size, which the Rect constructor rejects with an exception.
        /// </summary>
        public Rect Envelope
        {
            get
            {
                if (DrawPathCoordinatesReal != null && DrawPathCoordinatesReal.Count > 0)
                {
                    double minX = double.MaxValue;
                    double minY = double.MaxValue;
                    double maxX = double.MinValue;
                    double maxY = double.MinValue;

                    foreach (var points in DrawPathCoordinatesReal)
                    {
                        foreach (var point in points)
                        {
                            minX = Math.Min(minX, point.X);
                            minY = Math.Min(minY, point.Y);
                            maxX = Math.Max(maxX, point.X);
                            maxY = Math.Max(maxY, point.Y);
                        }
                    }
                    return new Rect(minX, minY, maxX - minX, maxY - minY);
                }
                return Rect.Empty;
            }
        }
        public Rect ViewCoordinatesReal
        {
            get { return _viewCoordinatesReal; }
            set
            {
                // A change of UpHeading alone does not rebuild the converter here; Update(rect,
                // heading) does that explicitly.
                if (_viewCoordinatesReal != value)
                {
                    _viewCoordinatesReal = value;
                    _coordConverter = new CoordConverter(new Rect(0, 0, ActualWidth, ActualHeight), ViewCoordinatesReal, UpHeading);
                }
            }
        }
        public List<List<Point>> DrawPathCoordinatesReal
        {
            get { return _drawPathCoordinatesReal; }
            set
            {
                // Only a different list reference triggers a redraw; a list changed in place needs
                // an explicit redraw.
                if (_drawPathCoordinatesReal != value)
                {
                    _drawPathCoordinatesReal = value;
                    updateDrawPathLocation();
                }
            }
        }

        public Color PathColor
        {
            get { return _pathColor; }
            set
            {
                _pathColor = value;

                // Both style setters build a new brush and reapply the thickness; freezing makes
                // the brush immutable.
                _path.Stroke = new SolidColorBrush(_pathColor);
                _path.StrokeThickness = _strokeThickness;
                _path.Stroke.Freeze();
            }
        }

        public double PathThickness
        {
            get { return _strokeThickness; }
            set
            {
                _strokeThickness = value;
                _path.Stroke = new SolidColorBrush(_pathColor);
                _path.StrokeThickness = _strokeThickness;
                _path.Stroke.Freeze();
            }
        }

        #endregion
        #region constructor

        public VectorLayer(string name)
        {
            LayerName = name;

            // setup drawing stuff
            _path.Stroke = new SolidColorBrush(_pathColor);
            _path.StrokeThickness = _strokeThickness;
            _path.Data = _geometry;
            Children.Add(_path);

            SizeChanged += vectorLayer_SizeChanged;
        }

        void vectorLayer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Only an existing converter is rebuilt for the new pixel size; with none yet, the
            // redraw below returns at once.
            if (_coordConverter != null)
            {
                _coordConverter = new CoordConverter(new Rect(0, 0, ActualWidth, ActualHeight), ViewCoordinatesReal, UpHeading);
            }
            updateDrawPathLocation();
        }
        #endregion
        #region methods

        /// <summary>
        /// Appends one polyline. If there were none, a new outer list goes through the setter,
        /// which redraws; otherwise the list is changed in place, which the setter cannot see, so
        /// the redraw is called directly.
        /// </summary>
        public void Add(Rect viewCoordinatesReal, double upHeading,
            List<Point> drawPathCoordinatesReal)
        {
            UpHeading = upHeading;
            ViewCoordinatesReal = viewCoordinatesReal;
            if (DrawPathCoordinatesReal == null || DrawPathCoordinatesReal.Count == 0)
            {
                DrawPathCoordinatesReal = new List<List<Point>> { drawPathCoordinatesReal };
            }
            else
            {
                DrawPathCoordinatesReal.Add(drawPathCoordinatesReal);
                updateDrawPathLocation();
            }
        }

        public void Update(Rect viewCoordinatesReal, double upHeading)
        {
            UpHeading = upHeading;
            ViewCoordinatesReal = viewCoordinatesReal;
            // Rebuilt here because the ViewCoordinatesReal setter ignores a heading change when
            // the rectangle is unchanged; skipped while no converter exists.
            if (_coordConverter != null)
            {
                _coordConverter = new CoordConverter(new Rect(0, 0, ActualWidth, ActualHeight), ViewCoordinatesReal, UpHeading);
            }
            updateDrawPathLocation();
        }

        public void Update(Rect viewCoordinatesReal, double upHeading, List<List<Point>> drawPathCoordinatesReal, Color color)
        {
            PathColor = color;
            UpHeading = upHeading;
            ViewCoordinatesReal = viewCoordinatesReal;
            // The field is written directly, bypassing the setter, so the call below draws the
            // list once whether or not it is a new reference.
            _drawPathCoordinatesReal = drawPathCoordinatesReal;
            updateDrawPathLocation();
        }
        public void Update(Rect viewCoordinatesReal, double upHeading, List<List<Point>> drawPathCoordinatesReal, Color color, double thickness)
        {
            // Set before PathColor, whose setter applies _strokeThickness to the Path.
            _strokeThickness = thickness;
            PathColor = color;
            UpHeading = upHeading;
            ViewCoordinatesReal = viewCoordinatesReal;
            _drawPathCoordinatesReal = drawPathCoordinatesReal;
            updateDrawPathLocation();
        }

        private void updateDrawPathLocation()
        {
            if (_coordConverter == null || DrawPathCoordinatesReal == null)
            {
                return;
            }

            // The geometry is frozen at the end of every redraw, so each later redraw needs a new
            // instance attached to the Path.
            if (_geometry.IsFrozen)
            {
                _geometry = new StreamGeometry();
                _path.Data = _geometry;
            }

            // Draw polyline
            using (StreamGeometryContext ctx = _geometry.Open())
            {
                foreach (var points in DrawPathCoordinatesReal)
                {
                    var pixelPoints = new List<Point>();

                    foreach (var point in points)
                    {
                        pixelPoints.Add(_coordConverter.RealToPixel_Point(point));
                    }

                    // Each polyline needs at least one vertex. It starts unfilled and open at its
                    // first pixel point, and PolyLineTo passes through that point again, so the
                    // first segment has zero length.
                    ctx.BeginFigure(pixelPoints[0], false, false);
                    ctx.PolyLineTo(pixelPoints, true, true);
                }
            }
            _geometry.Freeze();

            // Force a redraw
            InvalidateVisual();
        }

        #endregion
    }
}
