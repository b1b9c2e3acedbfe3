using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Shapes
{
    public class ShapePoint : Shape {

        /// <summary>
        /// Starts as Empty and is built on first read from X, Y and Size as they are at that
        /// moment.
        /// </summary>
        private Rect _boundingBox = Rect.Empty;
        private Color _fillColor;
        private SolidColorBrush _fillBrush;
        private Color _lineColor;
        private SolidColorBrush _lineBrush;

        public ShapePoint() {
            PointType = PointTypes.Circle;
            X = 0;
            Y = 0;
            Size = 3;
            FillColor = Colors.LightBlue;
            LineColor = Colors.Black;
            LineThickness = 0.5;
        }
        /// <summary>
        /// this() runs first, so the defaults apply and only type, size, fill and id are
        /// overridden.
        /// </summary>
        public ShapePoint(PointTypes type, double size, Color fill, int id) : this() {
            PointType = type;
            Size = size;
            FillColor = fill;
            Id = id;
        }
        /// <summary>
        /// FillColor stays at its LightBlue default here; a later FillColor assignment discards
        /// this brush.
        /// </summary>
        public ShapePoint(PointTypes type, double size, SolidColorBrush fill, int id) : this() {
            PointType = type;
            Size = size;
            FillBrush = fill;
            Id = id;
        }
        public PointTypes PointType { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public Point Center {
            get { return new Point(X, Y); }
            set {
                if (Center != value) {
                    X = value.X;
                    Y = value.Y;
                }
            }
        }
        public double Size { get; set; }
        public double LineThickness { get; set; }
        public Color FillColor {
            get {
                return _fillColor;
            }
            set {
                _fillColor = value;
                // Clearing the cached brush makes the next FillBrush read rebuild it from the new
                // color, replacing any brush assigned directly.
                _fillBrush = null;
            }
        }
        public SolidColorBrush FillBrush {
            get {
                // Built lazily; repeated reads return the same instance until FillColor is set or
                // null is assigned.
                if (_fillBrush == null) {
                    _fillBrush = new SolidColorBrush(FillColor);
                }
                return _fillBrush;
            }
            set { _fillBrush = value; }
        }
        public Color LineColor {
            get { return _lineColor; }
            set {
                _lineColor = value;
                _lineBrush = null;
            }
        }
        public SolidColorBrush LineBrush {
            get {
                if (_lineBrush == null) {
                    _lineBrush = new SolidColorBrush(LineColor);
                }
                return _lineBrush; 
            }
            set { _lineBrush = value; }
        }
        public override Rect BoundingBox {
            get {
                if (_boundingBox.IsEmpty) {
                    // Centered on X, Y; LineThickness is not included. X=10, Y=20, Size=3 gives
                    // Rect(8.5, 18.5, 3, 3).
                    _boundingBox = new Rect(X - Size/2, Y - Size/2, Size, Size);
                    // Raised only when the box is actually calculated, not on every read.
                    RaiseBoundsChanged();
                }
                return _boundingBox;
            }
        }
        /// <summary>
        /// Draws around the given center, not around X and Y.
        /// </summary>
        public Geometry GetGeometry(Point center) {
            switch (PointType) {
                case PointTypes.Circle: return getGeometry_Circle(center);
                case PointTypes.Box: return getGeometry_Box(center);
                case PointTypes.Triangle: return getGeometry_Triangle(center);
                case PointTypes.Cross: return getGeometry_Cross(center);
                case PointTypes.Plus: return getGeometry_Plus(center);
                // An unrecognized PointType yields null, so callers must handle a missing
                // geometry.
                default: return null;
            }
        }
        private Geometry getGeometry_Circle(Point center) {
            return new EllipseGeometry(center, Size/2, Size/2); 
        }
        private Geometry getGeometry_Box(Point center) {
            return new RectangleGeometry(new Rect(center.X - Size/2, center.Y - Size/2, Size, Size));
        }
        private Geometry getGeometry_Triangle(Point center) {
            double x = center.X;
            double y = center.Y;
            // Height of an equilateral triangle with side Size; Size=2 gives H≈1.732. Vertices sit
            // H/2 above and below the center, apex toward smaller Y.
            double H = Size * System.Math.Sqrt(3) / 2;
            Point p0 = new Point(x - Size/2, y+ H/2);
            Point p1 = new Point(x, y - H/2);
            Point p2 = new Point(x + Size/2, y + H /2 );
            PolyLineSegment seg0 = new PolyLineSegment(new List<Point>() { p1, p2 }, true);
            PathFigure pthFigure = new PathFigure(p0, new List<PathSegment>() { seg0 }, true);
            return new PathGeometry() { Figures = { pthFigure } }; 
        }
        private Geometry getGeometry_Cross(Point center) {
            double x = center.X;
            double y = center.Y;
            Point p0 = new Point(x - Size / 2, y - Size / 2);
            Point p1 = new Point(x + Size / 2, y + Size / 2);
            Point p2 = new Point(x - Size / 2, y + Size / 2);
            Point p3 = new Point(x + Size / 2, y - Size / 2);
            // Both figures are open strokes with no area, so only the line brush shows on a cross;
            // the plus is built the same way.
            PathFigure pthFigure0 = new PathFigure(p0, new List<PathSegment>() { new LineSegment(p1, true) }, false);
            PathFigure pthFigure1 = new PathFigure(p2, new List<PathSegment>() { new LineSegment(p3, true) }, false);
            return new PathGeometry() { Figures = { pthFigure0, pthFigure1 } };
        }
        private Geometry getGeometry_Plus(Point center) {
            double x = center.X;
            double y = center.Y;
            Point p0 = new Point(x, y - Size / 2);
            Point p1 = new Point(x, y + Size / 2);
            Point p2 = new Point(x - Size / 2, y);
            Point p3 = new Point(x + Size / 2, y);
            PathFigure pthFigure0 = new PathFigure(p0, new List<PathSegment>() { new LineSegment(p1, true) }, false);
            PathFigure pthFigure1 = new PathFigure(p2, new List<PathSegment>() { new LineSegment(p3, true) }, false);
            return new PathGeometry(new[] { pthFigure0, pthFigure1 });
        }
    }
}
