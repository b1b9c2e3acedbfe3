/*
 * Static helpers that turn WPF geometry, colour and brush values into their System.Drawing
 * counterparts, so shapes laid out with WPF types can be painted on a GDI+ bitmap. Each call
 * builds a new value and no state is kept.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows;
using System.Windows.Media;
using DashStyle = System.Windows.Media.DashStyle;
using Point = System.Windows.Point;

namespace Mapper.HelperCode
{
    public static class DrawingConversions
    {
        public static PointF Point2PointF(Point point)
        {
            // Each double coordinate is narrowed to float, so precision beyond single range is
            // lost.
            return new PointF(Convert.ToSingle(point.X), Convert.ToSingle(point.Y));
        }

        public static System.Drawing.Point Point2MediaDrawingPoint(Point point)
        {
            // Convert.ToInt32 rounds to the nearest integer with halves going to the even
            // neighbour: 2.5 becomes 2 and 3.5 becomes 4.
            return new System.Drawing.Point(Convert.ToInt32(point.X), Convert.ToInt32(point.Y));
        }

        public static System.Drawing.Color MediaColor2DrawingColor(System.Windows.Media.Color color)
        {
            return System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
        }

        public static System.Drawing.SolidBrush MediaSolidColorBrush2DrawingSolidBrush(SolidColorBrush solidColorBrush)
        {
            // The new GDI+ brush belongs to the caller, who must dispose it.
            return new System.Drawing.SolidBrush(MediaColor2DrawingColor(solidColorBrush.Color));
        }

        public static System.Drawing.Rectangle Rect2Rectangle(Rect rect)
        {
            // All four values round the same way as Point2MediaDrawingPoint, so an edge at 10.5
            // becomes 10.
            return new System.Drawing.Rectangle(Convert.ToInt32(rect.X), Convert.ToInt32(rect.Y), Convert.ToInt32(rect.Width), Convert.ToInt32(rect.Height));
        }

        public static LineCap LineCap2PenLineCap(PenLineCap penLineCap)
        {
            return LineCap.Square;
        }

        public static System.Drawing.Drawing2D.DashStyle MediaDashStyle2DrawingDashStyle(DashStyle dashStyle)
        {
            return System.Drawing.Drawing2D.DashStyle.Solid;
        }

    }
}
