using System.Windows;

namespace ControlLayerManagement.Models
{
    /// <summary>
    /// An edge intersection point.
    /// </summary>
    public class EdgeIntersectionPoint : System.IComparable
    {
        /// <summary>
        /// The edge
        /// </summary>
        public int Edge; // Line number

        /// <summary>
        /// The actual point
        /// </summary>
        public Point Point; // The vertex point

        /// <summary>
        /// index of vertex
        /// </summary>
        public int VertexIndex; // Vertex index

        /// <summary>
        /// The edge start
        /// </summary>
        public int EdgeStart; // New vertex for first line

        /// <summary>
        /// The edge end
        /// </summary>
        public int EdgeEnd; // New vertex for second line

        /// <summary>
        /// Initializes a new instance of the EdgeIntersectionPoint class
        /// </summary>
        /// <param name="edge">The edge</param>
        /// <param name="point">The point</param>
        public EdgeIntersectionPoint(int edge, Point point)
        {
            Edge = edge;
            Point = point;
        }

        #region IComparable Members

        /// <summary>
        /// Compares to.
        /// </summary>
        /// <param name="obj">The obj</param>
        /// <returns>The int</returns>
        public int CompareTo(object obj)
        {
            // Any non-EdgeIntersectionPoint, including null, compares as equal rather than
            // throwing.
            var compare = obj as EdgeIntersectionPoint;
            if (compare == null) return 0;
            // Points are ordered by X first, then Y, so sorting places intersections left to right
            // along a non-vertical edge; Edge and the indexes play no part, and equal points
            // compare as 0.
            if (Point.X > compare.Point.X) return 1;
            if (Point.X < compare.Point.X) return -1;
            if (Point.Y > compare.Point.Y) return 1;
            if (Point.Y < compare.Point.Y) return -1;
            return 0;
        }

        #endregion
    }
}
