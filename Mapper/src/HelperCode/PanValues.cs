/*
 * Carries a pan's pinned point, map window rectangle and mouse-down flag.
 */
using System.Windows;

namespace Mapper.HelperCode
{
    public class PanValues
    {
        public Point PinnedPoint_Real;
        public Point PinnedPoint_Pixel;
        public Rect MapWindowCoords;
        public bool MouseDownTrue { get; set; }
    }
}
