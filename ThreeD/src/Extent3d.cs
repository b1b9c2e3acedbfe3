using System.Windows;

namespace ThreeD
{
    /// <summary>
    /// A horizontal extent in scene or world units (X east, Y north).
    /// </summary>
    public class Extent3d
    {
        public Extent3d(double minX, double minY, double maxX, double maxY)
        {
            MinX = minX;
            MinY = minY;
            MaxX = maxX;
            MaxY = maxY;
        }

        public double MinX { get; }
        public double MinY { get; }
        public double MaxX { get; }
        public double MaxY { get; }
        public double SizeX => MaxX - MinX;
        public double SizeY => MaxY - MinY;
    }

    public static class Extent3dExtensions
    {
        /// <summary>
        /// The rectangle as an extent; Rect.Y is taken as the minimum Y, as map envelopes use it.
        /// </summary>
        public static Extent3d ToExtent3d(this Rect rect)
        {
            return new Extent3d(rect.X, rect.Y, rect.X + rect.Width, rect.Y + rect.Height);
        }
    }
}
