/*
 * Holds an axis-aligned rectangle outline with its stroke colour, width and dash, and reports a
 * bounding box that includes the stroke.
 */
using System.Windows;
using System.Windows.Media;

namespace Shapes
{
    public class ShapeBox : Shape {
        public Rect Rectangle;
        public Color LineColor;
        public double LineWidth = 1;
        public DashStyle Dash = DashStyles.Solid;
        private Rect _boundingBox = Rect.Empty;

        public ShapeBox(Rect rectangle, Color lineColor, double lineWidth, DashStyle dash, string name) {
            Rectangle = rectangle;
            LineColor = lineColor;
            LineWidth = lineWidth;
            Dash = dash;
            ShapeName = name;
        }
        /// <summary>
        /// Same as the other constructor but also sets Id, which otherwise stays 0.
        /// </summary>
        public ShapeBox(Rect rectangle, Color lineColor, double lineWidth, DashStyle dash, string name, int id) {
            Rectangle = rectangle;
            LineColor = lineColor;
            LineWidth = lineWidth;
            Dash = dash;
            ShapeName = name;
            Id = id;
        }
        public override Rect BoundingBox {
            get {
                // Built once from Rectangle padded by half of LineWidth per side; Rectangle and
                // LineWidth are fields, so later changes to them do not rebuild it. Example:
                // Rect(0,0,10,5) with LineWidth 2 gives Rect(-1, -1, 12, 7).
                if (_boundingBox.IsEmpty) {
                    _boundingBox = new Rect(Rectangle.X - LineWidth/2, Rectangle.Y - LineWidth/2,
                                      Rectangle.Width + LineWidth, Rectangle.Height + LineWidth);
                    RaiseBoundsChanged();
                }
                return _boundingBox;
            }
        }
    }
}
