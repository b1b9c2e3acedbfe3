using CommonLib.HelperCode;
using System.Collections.Generic;
using System.Threading;
using System.Windows;

namespace MapLib.ConcaveHull
{
    /// <summary>
    /// Monotone-chain hull. Input must be sorted by X then Y. Collinear and duplicate points are
    /// left out of the result.
    /// </summary>
    public class ConvexHull
    {

        /// <summary>
        /// returns in clockwise order
        /// </summary>
        public static List<Point> GetConvexHull(List<Point> pointset, CancellationToken cancellationToken = default)
        {
            var upper = upperTangent(pointset, cancellationToken);
            var lower = lowerTangent(pointset, cancellationToken);
            lower.AddRange(upper);
            // lowerTangent reversed pointset in place, so pointset[0] is now the last point in
            // sorted order, which is also lower[0]; adding it closes the ring. This only works if
            // lowerTangent runs after upperTangent.
            lower.Add(pointset[0]); //we return hull which is closed polygon
            return lower;
        }

        /// <summary>
        /// Retrns in clockwise order all outer tangent stuff at the end
        /// </summary>
        private static List<Point> upperTangent(List<Point> pointset, CancellationToken cancellationToken)
        {
            var lowerHull = new List<Point>();
            for (int i = 0; i < pointset.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // A point stays only at a strict turn (cross > 0). A zero cross product pops the
                // middle point, so collinear points never remain on the chain.
                while (lowerHull.Count >= 2 && (cross(lowerHull[lowerHull.Count - 2], lowerHull[lowerHull.Count - 1], pointset[i]) <= 0))
                {
                    lowerHull.RemoveAt(lowerHull.Count - 1);
                }
                lowerHull.Add(pointset[i]);
            }
            lowerHull.RemoveAt(lowerHull.Count - 1);  //because "middle" would be included twice after we merge it with lower hull
            return lowerHull;
        }

        private static List<Point> lowerTangent(List<Point> pointset, CancellationToken cancellationToken)
        {
            var reversedPoints = pointset;
            // reversedPoints is the same list object, so this also reverses the caller's list.
            reversedPoints.Reverse();
            var upperHull = new List<Point>();
            for (int i = 0; i < reversedPoints.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                while (upperHull.Count >= 2 && (cross(upperHull[upperHull.Count - 2], upperHull[upperHull.Count - 1], reversedPoints[i]) <= 0))
                {
                    upperHull.RemoveAt(upperHull.Count - 1);
                }
                upperHull.Add(reversedPoints[i]);
            }
            upperHull.RemoveAt(upperHull.Count - 1); //remove middle as we inverted it as well
            return upperHull;
        }

        private static double cross(Point o, Point a, Point b)
        {
            // Sign of the turn from o→a to o→b; zero when the three points are collinear.
            return (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        }
    }
}
