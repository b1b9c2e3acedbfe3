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
        /// Field initializers run before this body, so the parameterless constructor keeps the
        /// black, 1-wide, solid defaults.
        /// </summary>
        public ShapeArrow(Point startPoint, Point endPoint, Color lineColor, double lineWidth, DashStyle dash, bool arrowAtStart, bool arrowAtEnd, string name, int id = 0) {
            StartPoint = startPoint;
            EndPoint = endPoint;
            LineColor = lineColor;
            LineWidth = lineWidth;
            ShapeName = name;
            Dash = dash;
            ArrowAtStart = arrowAtStart; ;
            ArrowAtEnd = arrowAtEnd; ;
            Id = id;
        }

        /// <summary>
        /// Equals π/15, which is 12 degrees when read as radians.
        /// </summary>
        public static double DEFAULT_ARROW_HEAD_ANGLE = 0.20943951023931953;
        public double ArrowHeadSize = 10;
        public bool ArrowAtEnd = true;
        public bool ArrowAtStart = false;
        public double Offset;
        public double OffsetAngle;
        public Point StartPoint { 
            get { return _startPoint; } 
            set {
                _startPoint = value;
                // Resetting the cache makes the next BoundingBox read recalculate the box and
                // raise the event again.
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
                if (_boundingBox.IsEmpty) {
                    double minX = StartPoint.X < EndPoint.X ? StartPoint.X : EndPoint.X;
                    double minY = StartPoint.Y < EndPoint.Y ? StartPoint.Y : EndPoint.Y;
                    double w = System.Math.Abs(EndPoint.X - StartPoint.X);
                    double h = System.Math.Abs(EndPoint.Y - StartPoint.Y);
                    // Grows by half the line width on each side; arrowheads are not included. From
                    // (0,0) to (10,4) with width 2 gives Rect(-1, -1, 12, 6).
                    _boundingBox = new Rect(minX - LineWidth/2, minY - LineWidth/2, w + LineWidth, h + LineWidth);
                    RaiseBoundsChanged();
                }
                return _boundingBox;
            }
        }
    }
}
