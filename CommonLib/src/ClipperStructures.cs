/*
 * Plain data holders with no logic of their own: an integer point struct and several classes that
 * reference each other through next fields, and in some cases prev fields, so that each forms a
 * linked list. Walking and maintaining those lists is left to the code that uses them. The point
 * is a struct, so assigning it copies both coordinates, while the classes are shared by reference
 * between every list they sit in.
 */
namespace CommonLib
{
    /// <summary>
    /// Coordinates are 64-bit integers, so comparing two points is exact with no floating-point
    /// rounding.
    /// </summary>
    public struct IntBoundaryPoint
    {
        public long X;
        public long Y;

        public IntBoundaryPoint(long X, long Y)
        {
            this.X = X;
            this.Y = Y;
        }

        /// <summary>
        /// Gives the same result as plain assignment, since a struct is copied by value.
        /// </summary>
        public IntBoundaryPoint(IntBoundaryPoint pt)
        {
            X = pt.X;
            Y = pt.Y;
        }
    }

    internal class IntersectNode
    {
        public TEdge edge1;
        public TEdge edge2;
        public IntBoundaryPoint pt;
        public IntersectNode next;
    }

    internal class LocalMinima
    {
        public long Y;
        public TEdge leftBound;
        public TEdge rightBound;
        public LocalMinima next;
    }

    internal class Scanbeam
    {
        public long Y;
        public Scanbeam next;
    }

    /// <summary>
    /// The next and prev links make these nodes a doubly linked chain, so a node can be unlinked
    /// without walking from the head.
    /// </summary>
    internal class OutPt
    {
        public int idx;
        public IntBoundaryPoint pt;
        public OutPt next;
        public OutPt prev;
    }

    /// <summary>
    /// Holds two point pairs, each tagged with its own integer index.
    /// </summary>
    internal class JoinRec
    {
        public IntBoundaryPoint pt1a;
        public IntBoundaryPoint pt1b;
        public int poly1Idx;
        public IntBoundaryPoint pt2a;
        public IntBoundaryPoint pt2b;
        public int poly2Idx;
    }

    internal class HorzJoinRec
    {
        public TEdge edge;
        public int savedIdx;
    }

    /// <summary>
    /// One edge of an input polygon during the sweep: its bottom, current and top points, its
    /// slope, winding counts and the links of the edge lists it is in.
    /// </summary>
    internal class TEdge
    {
        public long xbot;
        public long ybot;
        public long xcurr;
        public long ycurr;
        public long xtop;
        public long ytop;
        /// <summary>
        /// Unlike the coordinates, this value is a double.
        /// </summary>
        public double dx;
        public long tmpX;
        public Poly_Type polyType;
        public EdgeSide side;
        public int windDelta;
        public int windCnt;
        public int windCnt2;
        public int outIdx;
        /// <summary>
        /// An edge sits in several lists at once, each with its own link fields (next/prev,
        /// nextInLML, the AEL pair and the SEL pair), so relinking one list leaves the others
        /// untouched.
        /// </summary>
        public TEdge next;
        public TEdge prev;
        public TEdge nextInLML;
        public TEdge nextInAEL;
        public TEdge prevInAEL;
        public TEdge nextInSEL;
        public TEdge prevInSEL;
    }
}
