/*
 * Describes a point marker drawn as one of several symbols chosen by PointType, all sized by Size.
 * GetGeometry picks a builder and centres the symbol on the point passed in, not on X and Y; the
 * closed outlines go through getGeometry_Polygon, and the plus-based symbols extend the
 * PathGeometry of getGeometry_Plus. Fill and line brushes are created lazily from their colours
 * and dropped whenever a colour is set, and the bounding box is cached until Center changes.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Shapes
{
    public class ShapePoint : Shape {

        /// <summary>
        /// Starts as Empty and is built on first read from X, Y and Size as they are at that
        /// moment; a change of Center empties it again.
        /// </summary>
        private Rect _boundingBox = Rect.Empty;
        /// <summary>
        /// Each colour pairs with a brush field; a null brush means the next brush read builds one
        /// from the colour.
        /// </summary>
        private Color _fillColor;
        private SolidColorBrush _fillBrush;
        private Color _lineColor;
        private SolidColorBrush _lineBrush;

        /// <summary>
        /// Defaults every constructor starts from, since the other two chain to this one.
        /// </summary>
        public ShapePoint() {
            PointType = PointTypes.Circle;
            X = 0;
            Y = 0;
            Size = 3;
            FillColor = Colors.LightBlue;
            LineColor = Colors.Black;
            LineThickness = 0.5;
        }
        public ShapePoint(PointTypes type, double size, Color fill, int id) : this() {
            PointType = type;
            Size = size;
            FillColor = fill;
            Id = id;
        }
        /// <summary>
        /// FillColor keeps the LightBlue default from this(); the given brush is what FillBrush
        /// returns until FillColor is set again.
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
                // An equal point leaves the cache as built; assigning X or Y directly does not
                // empty it.
                if (Center != value) {
                    X = value.X;
                    Y = value.Y;
                    _boundingBox = Rect.Empty;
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
                // Dropping the brush makes the next FillBrush read build one in the new colour
                // instead of keeping the old one.
                _fillBrush = null;
            }
        }
        public SolidColorBrush FillBrush {
            get {
                if (_fillBrush == null) {
                    _fillBrush = new SolidColorBrush(FillColor);
                }
                return _fillBrush;
            }
            // Setting null here also makes the next read rebuild from FillColor.
            set { _fillBrush = value; }
        }
        public Color LineColor {
            get { return _lineColor; }
            set {
                _lineColor = value;
                // Same pairing as FillColor: the next LineBrush read builds from the new colour.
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
                    // A Size-wide square on the point, ignoring LineThickness. Example: X 10, Y 4
                    // and Size 3 give Rect(8.5, 2.5, 3, 3).
                    _boundingBox = new Rect(X - Size/2, Y - Size/2, Size, Size);
                    RaiseBoundsChanged();
                }
                return _boundingBox;
            }
        }
        public Geometry GetGeometry(Point center) {
            // UpPointingTriangle reuses the plain triangle; the other pointing triangles pass a
            // unit direction. Any PointType not listed yields null, so callers get no geometry
            // rather than an error.
            switch (PointType) {
                case PointTypes.Circle: return getGeometry_Circle(center);
                case PointTypes.Box: return getGeometry_Box(center);
                case PointTypes.Triangle: return getGeometry_Triangle(center);
                case PointTypes.Cross: return getGeometry_Cross(center);
                case PointTypes.Plus: return getGeometry_Plus(center);
                case PointTypes.Star: return getGeometry_Star(center);
                case PointTypes.PlusCircle: return getGeometry_PlusCircle(center);
                case PointTypes.PlusSquare: return getGeometry_PlusSquare(center);
                case PointTypes.Octagon: return getGeometry_Octagon(center);
                case PointTypes.UpPointingTriangle: return getGeometry_Triangle(center);
                case PointTypes.DownPointingTriangle: return getGeometry_PointingTriangle(center, 0, 1);
                case PointTypes.LeftPointingTriangle: return getGeometry_PointingTriangle(center, -1, 0);
                case PointTypes.RightPointingTriangle: return getGeometry_PointingTriangle(center, 1, 0);
                case PointTypes.ArrowDown: return getGeometry_ArrowDown(center);
                default: return null;
            }
        }
        private Geometry getGeometry_Circle(Point center) {
            // Size is the diameter.
            return new EllipseGeometry(center, Size/2, Size/2); 
        }
        private Geometry getGeometry_Box(Point center) {
            return new RectangleGeometry(new Rect(center.X - Size/2, center.Y - Size/2, Size, Size));
        }
        private Geometry getGeometry_Triangle(Point center) {
            double x = center.X;
            double y = center.Y;
            // Equilateral with side Size and height H, centred halfway up its height with the apex
            // toward smaller Y. Example: Size 2 gives H about 1.732, the base at y + 0.866 and the
            // apex at y − 0.866.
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
            // Both diagonals of the Size square as separate open strokes, so nothing is filled.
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
            // Must stay a PathGeometry: the plus-circle and plus-square builders cast the result
            // and add figures to it.
            return new PathGeometry(new[] { pthFigure0, pthFigure1 });
        }
        private Geometry getGeometry_Star(Point center) {
            // Five points on a circle of diameter Size, the first toward smaller Y; the inner
            // corners lie on the circle that makes the edges of a regular pentagram.
            double r = Size / 2;
            // The inner radius is r·cos(72°)/cos(36°), about 0.382·r; even indexes take the outer
            // radius and odd ones the inner, each step turning 36 degrees.
            double rInner = r * System.Math.Cos(2 * System.Math.PI / 5) / System.Math.Cos(System.Math.PI / 5);
            var points = new List<Point>();
            for (int i = 0; i < 10; i++) {
                double a = i * System.Math.PI / 5;
                double ri = (i % 2 == 0) ? r : rInner;
                points.Add(new Point(center.X + ri * System.Math.Sin(a), center.Y - ri * System.Math.Cos(a)));
            }
            return getGeometry_Polygon(points);
        }
        private Geometry getGeometry_Octagon(Point center) {
            // Corners at 22.5 degrees off the axes, so the sides are level and upright.
            double r = Size / 2 / System.Math.Cos(System.Math.PI / 8);
            var points = new List<Point>();
            for (int i = 0; i < 8; i++) {
                double a = System.Math.PI / 8 + i * System.Math.PI / 4;
                points.Add(new Point(center.X + r * System.Math.Cos(a), center.Y + r * System.Math.Sin(a)));
            }
            return getGeometry_Polygon(points);
        }
        /// <summary>
        /// The triangle of getGeometry_Triangle turned so its apex points along (dx, dy).
        /// </summary>
        private Geometry getGeometry_PointingTriangle(Point center, int dx, int dy) {
            double H = Size * System.Math.Sqrt(3) / 2;
            // Expects one of dx, dy to be ±1 and the other 0, as every caller passes. Example:
            // down (0, 1) puts the apex at (cx, cy + H/2) and the base corners at (cx − Size/2, cy
            // − H/2) and (cx + Size/2, cy − H/2).
            Point apex = new Point(center.X + dx * H / 2, center.Y + dy * H / 2);
            Point p0 = new Point(center.X - dx * H / 2 - dy * Size / 2, center.Y - dy * H / 2 - dx * Size / 2);
            Point p1 = new Point(center.X - dx * H / 2 + dy * Size / 2, center.Y - dy * H / 2 + dx * Size / 2);
            return getGeometry_Polygon(new List<Point>() { p0, apex, p1 });
        }
        private Geometry getGeometry_ArrowDown(Point center) {
            // A shaft a third of Size wide over the upper half, the head over the lower half.
            double x = center.X;
            double y = center.Y;
            // Half the shaft width; the seven corners run in order round the outline, with the
            // head tip at (x, y + Size/2).
            double w = Size / 6;
            return getGeometry_Polygon(new List<Point>() {
                new Point(x - w, y - Size / 2), new Point(x + w, y - Size / 2), new Point(x + w, y),
                new Point(x + Size / 2, y), new Point(x, y + Size / 2), new Point(x - Size / 2, y),
                new Point(x - w, y) });
        }
        /// <summary>
        /// The outline is an unfilled figure, so like the plus it shows only as a stroke.
        /// </summary>
        private Geometry getGeometry_PlusCircle(Point center) {
            double r = Size / 2;
            Point p0 = new Point(center.X + r, center.Y);
            Point p1 = new Point(center.X - r, center.Y);
            // Two half-circle arcs from p0 to p1 and back, since a single arc that starts and ends
            // at the same point draws nothing.
            PathFigure circle = new PathFigure(p0, new List<PathSegment>() {
                new ArcSegment(p1, new Size(r, r), 0, false, SweepDirection.Clockwise, true),
                new ArcSegment(p0, new Size(r, r), 0, false, SweepDirection.Clockwise, true) }, true) { IsFilled = false };
            PathGeometry plus = (PathGeometry)getGeometry_Plus(center);
            plus.Figures.Add(circle);
            return plus;
        }
        private Geometry getGeometry_PlusSquare(Point center) {
            double x = center.X;
            double y = center.Y;
            double h = Size / 2;
            // Only three corners are listed; closing the figure draws the fourth side back to the
            // start.
            PathFigure square = new PathFigure(new Point(x - h, y - h), new List<PathSegment>() {
                new PolyLineSegment(new List<Point>() { new Point(x + h, y - h), new Point(x + h, y + h), new Point(x - h, y + h) }, true) }, true) { IsFilled = false };
            PathGeometry plus = (PathGeometry)getGeometry_Plus(center);
            plus.Figures.Add(square);
            return plus;
        }
        private Geometry getGeometry_Polygon(List<Point> points) {
            // The first point starts the figure and the rest follow as one closed polyline; an
            // empty list makes GetRange throw, and every caller here passes at least three points.
            PolyLineSegment seg0 = new PolyLineSegment(points.GetRange(1, points.Count - 1), true);
            PathFigure pthFigure = new PathFigure(points[0], new List<PathSegment>() { seg0 }, true);
            return new PathGeometry() { Figures = { pthFigure } };
        }
    }
}
