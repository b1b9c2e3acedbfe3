using System;
using System.Windows;

namespace MapLib
{
    /// <summary>
    /// Provides a set of functions for working with Rectangles and Points in the context of a map
    /// </summary>
    public static class GeoRectangle
    {
        /// <summary>
        /// Get the union of two rectangles
        /// </summary>
        /// <param name="rect1">the first rectangle</param>
        /// <param name="rect2">the second rectangle</param>
        /// <returns>a third rectangle, which is the smallest rectangle containing both supplied rectangles, or an empty rectangle if either is empty</returns>
        public static Rect Union(Rect rect1, Rect rect2)
        {
            // If either rectangle is empty, the result is empty rather than the other rectangle.
            if (rect1.IsEmpty || rect2.IsEmpty)
            {
                return Rect.Empty;
            }

            double leftMost = Math.Min(rect1.X, rect2.X);
            double topMost = Math.Min(rect1.Y, rect2.Y);

            double rightMost = Math.Max(rect1.X + rect1.Width, rect2.X + rect2.Width);
            double bottomMost = Math.Max(rect1.Y + rect1.Height, rect2.Y + rect2.Height);
            return new Rect(leftMost, topMost, rightMost - leftMost, bottomMost - topMost);
        }

        /// <summary>
        /// Calculates the intersection of the supplied rectangles
        /// </summary>
        /// <param name="rect1">the first rectangle</param>
        /// <param name="rect2">the second rectangle </param>
        /// <returns>a third rectangle, which is the rectangle that makes up the overlap area between the two supplied</returns>
        public static Rect Intersect(Rect rect1, Rect rect2)
        {
            Rect intersectionRect = Rect.Empty;

            // The comparisons use >=, so rectangles that only share an edge do not overlap and
            // give Rect.Empty. For (0,0,10,10) and (5,5,10,10) the result is (5,5,5,5).
            if (!(rect1.X >= rect2.X + rect2.Width ||
                rect2.X >= rect1.X + rect1.Width ||
                rect1.Y >= rect2.Y + rect2.Height ||
                rect2.Y >= rect1.Y + rect1.Height))
            {
                double intersectLeft = Math.Max(rect1.X, rect2.X);
                double intersectTop = Math.Max(rect1.Y, rect2.Y);
                double intersectRight = Math.Min(rect1.Right, rect2.Right);
                double intersectBottom = Math.Min(rect1.Y + rect1.Height, rect2.Y + rect2.Height);

                intersectionRect = new Rect(
                    intersectLeft,
                    intersectTop,
                    intersectRight - intersectLeft,
                    intersectBottom - intersectTop);
            }

            return intersectionRect;
        }

        /// <summary>
        /// Returns true if "container" contains any part of "contained", and false otherwise.
        /// </summary>
        /// <param name="container">given geoTiff boundary</param>
        /// <param name="contained">user-drawn polygon</param>
        public static bool ContainsAnyPartOf(Rect container, Rect contained)
        {
            return container.IntersectsWith(contained);
        }

        /// <summary>
        /// Returns a Rectangle that is at LEAST as big as the supplied size,
        /// and the same aspect ratio of the supplied size
        /// </summary>
        /// <param name="size">the size for which the resultant rectangle will have the same aspect ratio</param>
        /// <param name="coordsReal">the unscaled coordinates to be resized</param>
        public static Rect MinimumSetDimensionBoundingCoordinates(Size size, Rect coordsReal)
        {
            // Empty input and non-positive sizes are returned unchanged. Otherwise only one
            // dimension grows, so the result still contains the original.
            if (!coordsReal.IsEmpty && size.Width > 0 && size.Height > 0)
            {
                // The target is wider relative to its height than the rectangle, so the width is
                // grown.
                if (size.Width / size.Height > coordsReal.Width / coordsReal.Height)
                {
                    double originalWidth = coordsReal.Width;
                    coordsReal.Width = (coordsReal.Height * size.Width / size.Height);
                    // Keeps the rectangle centred horizontally. For size 200×100 and rect
                    // (0,0,10,10), the width becomes 20 and X becomes -5.
                    coordsReal.X = coordsReal.X - (coordsReal.Width - originalWidth) / 2;
                }
                else
                {
                    // The target is relatively taller or has the same ratio, so the height is
                    // recomputed. For size 100×200 and rect (0,0,10,10), the height becomes 20 and
                    // Y becomes -5, keeping it centred.
                    double originalHeight = coordsReal.Height;
                    coordsReal.Height = (coordsReal.Width * size.Height / size.Width);
                    coordsReal.Y = coordsReal.Y + (originalHeight - coordsReal.Height) / 2;
                }
            }

            return coordsReal;
        }


        /// <summary>
        /// Returns a Rectangle whose corners fall on the
        /// same rectangular cell grid as the supplied rectangle.
        /// The given rectangle is expanded as needed to fit in this grid
        /// </summary>
        /// <param name="rect">the rectangle to be fit on the grid</param>
        /// <param name="cellSize">the grid size</param>
        public static Rect ExpandToCellSize(Rect rect, double cellSize)
        {
            double leftValue = rect.X;
            double topValue = rect.Y;
            double rightValue = rect.X + rect.Width;
            double bottomValue = rect.Y + rect.Height;

            // Left and top snap down and right and bottom snap up, so the result always contains
            // rect. With cellSize 10, (12,3,15,4) becomes (10,0,20,10). cellSize must be greater
            // than zero.
            leftValue = Math.Floor(leftValue / cellSize) * cellSize;
            topValue = Math.Floor(topValue / cellSize) * cellSize;
            rightValue = Math.Ceiling(rightValue / cellSize) * cellSize;
            bottomValue = Math.Ceiling(bottomValue / cellSize) * cellSize;

            return new Rect(leftValue, topValue, rightValue - leftValue, bottomValue - topValue);
        }
    }
}
