/*
 * Describes a straight arrow between two points and builds its WPF geometry. The StartPoint and
 * EndPoint setters empty the cached bounding box, and BoundingBox rebuilds it on the next read and
 * raises BoundingBoxChanged from inside that read. GetGeometry draws the shaft between the points
 * it is given, adds an open head figure at each flagged end through getHead, and can overlay the
 * length as text.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Shapes
{
    public class ShapeArrow : Shape 
    {
        private Rect _boundingBox = Rect.Empty;
        private Point _startPoint;
        private Point _endPoint;

        public ShapeArrow() {}
        public Color LineColor = Colors.Black;
        public double LineWidth = 1;
        public DashStyle Dash = DashStyles.Solid;
        /// <summary>
        /// Assigns through the StartPoint and EndPoint setters, so the cached box starts empty
        /// either way.
        /// </summary>
        public ShapeArrow(Point startPoint, Point endPoint, Color lineColor, double lineWidth, DashStyle dash, bool arrowAtStart, bool arrowAtEnd = true, string name = null, int id = 0, bool showDistance = false) {
            StartPoint = startPoint;
            EndPoint = endPoint;
            LineColor = lineColor;
            LineWidth = lineWidth;
            ShapeName = name;
            Dash = dash;
            ArrowAtStart = arrowAtStart; ;
            ArrowAtEnd = arrowAtEnd; ;
            Id = id;
            ShowDistance = showDistance;
        }

        /// <summary>
        /// Angle in radians between the shaft and each side of a head; getHead both adds it to and
        /// subtracts it from the shaft direction.
        /// </summary>
        public static double DEFAULT_ARROW_HEAD_ANGLE = 0.20943951023931953;
        public double ArrowHeadSize = 10;
        public bool ArrowAtEnd = true;
        public bool ArrowAtStart = false;
        public double Offset;
        public double OffsetAngle;
        /// <summary>
        /// When set, the drawing carries the length from StartPoint to EndPoint as text.
        /// </summary>
        public bool ShowDistance;
        private const double DISTANCE_FONT_SIZE = 12;
        static readonly Typeface _distanceTypeface = new Typeface("Arial");
        public Point StartPoint { 
            get { return _startPoint; } 
            set {
                _startPoint = value;
                _boundingBox = Rect.Empty;
            }
        }
        public Point EndPoint {
            get { return _endPoint; }
            set {
                _endPoint = value;
                _boundingBox = Rect.Empty;
            }
        }
        public override Rect BoundingBox {
            get {
                // The box spans the two points padded by half of LineWidth on every side, and
                // LineWidth is read only when the box is rebuilt; heads and distance text are not
                // included. Example: points (0,0) and (10,4) with LineWidth 2 give Rect(-1, -1,
                // 12, 6).
                if (_boundingBox.IsEmpty) {
                    double minX = StartPoint.X < EndPoint.X ? StartPoint.X : EndPoint.X;
                    double minY = StartPoint.Y < EndPoint.Y ? StartPoint.Y : EndPoint.Y;
                    double w = System.Math.Abs(EndPoint.X - StartPoint.X);
                    double h = System.Math.Abs(EndPoint.Y - StartPoint.Y);
                    _boundingBox = new Rect(minX - LineWidth/2, minY - LineWidth/2, w + LineWidth, h + LineWidth);
                    RaiseBoundsChanged();
                }
                return _boundingBox;
            }
        }
        /// <summary>
        /// Draws between the given points, not between StartPoint and EndPoint; the heads are
        /// ArrowHeadSize long in the units of the given points.
        /// </summary>
        public Geometry GetGeometry(Point start, Point end) {
            // Direction of the shaft from start to end; the head at start uses this plus pi so
            // that it opens back past the start point.
            double angle = System.Math.Atan2(end.Y - start.Y, end.X - start.X);
            var figures = new List<PathFigure>() {
                new PathFigure(start, new List<PathSegment>() { new LineSegment(end, true) }, false)
            };
            if (ArrowAtStart) {
                figures.Add(getHead(start, angle + System.Math.PI));
            }
            if (ArrowAtEnd) {
                figures.Add(getHead(end, angle));
            }
            var geometry = new GeometryGroup() { Children = { new PathGeometry(figures) } };
            if (ShowDistance) {
                // The label measures StartPoint to EndPoint even when start and end are other
                // points, and is formatted with two decimals in the current culture.
                var text = new FormattedText((EndPoint - StartPoint).Length.ToString("0.00"), System.Globalization.CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight, _distanceTypeface, DISTANCE_FONT_SIZE, Brushes.Black);
                // The text sits centred just above the middle of the line.
                Point origin = new Point((start.X + end.X - text.Width) / 2, (start.Y + end.Y) / 2 - text.Height);
                geometry.Children.Add(text.BuildGeometry(origin));
            }
            return geometry;
        }
        private PathFigure getHead(Point tip, double angle) {
            // Both back corners lie ArrowHeadSize from the tip, behind it along the given angle
            // and turned either way by DEFAULT_ARROW_HEAD_ANGLE. Example: a tip at (10,0) with
            // angle 0 gives two corners behind the tip with Y values mirrored about 0, joined p0
            // to tip to p1 as one open, unfilled polyline.
            Point p0 = new Point(tip.X - ArrowHeadSize * System.Math.Cos(angle + DEFAULT_ARROW_HEAD_ANGLE),
                                 tip.Y - ArrowHeadSize * System.Math.Sin(angle + DEFAULT_ARROW_HEAD_ANGLE));
            Point p1 = new Point(tip.X - ArrowHeadSize * System.Math.Cos(angle - DEFAULT_ARROW_HEAD_ANGLE),
                                 tip.Y - ArrowHeadSize * System.Math.Sin(angle - DEFAULT_ARROW_HEAD_ANGLE));
            return new PathFigure(p0, new List<PathSegment>() { new PolyLineSegment(new List<Point>() { tip, p1 }, true) }, false);
        }
    }
}
