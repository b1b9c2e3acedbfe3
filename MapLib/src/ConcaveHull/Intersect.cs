/*
 * Reports whether two segments cross by requiring each segment's endpoints to lie on opposite
 * sides of the other, with ccw giving the side.
 */
using System;
using System.Windows;

namespace MapLib.ConcaveHull
{
    public class Intersect
    {
        public static Boolean Intersects(Point[] seg1, Point[] seg2)
        {
            double x1 = seg1[0].X;
            double y1 = seg1[0].Y;
            double x2 = seg1[1].X;
            double y2 = seg1[1].Y;
            double x3 = seg2[0].X;
            double y3 = seg2[0].Y;
            double x4 = seg2[1].X;
            double y4 = seg2[1].Y;

            return (ccw(x1, y1, x3, y3, x4, y4) != ccw(x2, y2, x3, y3, x4, y4)) && 
                (ccw(x1, y1, x2, y2, x3, y3) != ccw(x1, y1, x2, y2, x4, y4));
        }

        private static Boolean ccw(double x1, double y1, double x2, double y2, double x3, double y3)
        {
            var cw = ((y3 - y1) * (x2 - x1)) - ((y2 - y1) * (x3 - x1));

            // This is also true when cw is zero, so a collinear point counts as counterclockwise.
            return cw > 0 || !(cw < 0);
        }
    }
}
