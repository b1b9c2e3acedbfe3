/*
 * Circle shape that also carries a Direction and an IsSelected flag; the constructor hands the
 * shared circle values to the ShapeCircle base constructor and sets only these two.
 */
using System.Windows;
using System.Windows.Media;

namespace Shapes
{
    public class ShapeSelectableDirectionalCircle : ShapeCircle
    {
        public ShapeSelectableDirectionalCircle(Point center, float radius, SolidColorBrush fillBrush, SolidColorBrush boundaryBrush, float boundaryWidth, bool isSelected, float direction, string name, int id) : base(center, radius, fillBrush, boundaryBrush, boundaryWidth, name, id) {
            IsSelected = isSelected;
            Direction = direction;
        }
 
        public float Direction { get; set; }

        public bool IsSelected { get; set; }
    }
}
