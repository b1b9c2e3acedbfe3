/*
 * Computes the convex hull of a set of WPF points. The points are copied into PointInPlane values
 * and sorted by x, then y, with Polysort. The line through the leftmost and rightmost points
 * splits them into two rings of CircularDoubleLinkedList nodes, one for each side. eliminate then
 * walks each ring and removes every node that does not make a strictly negative turn, and the two
 * rings are joined end to end into the returned list. PointInPlane supplies both the ordering,
 * through Ordered<T>, and the signed-area turn test that the split and the pruning use.
 */
using System;
using System.Linq;
using System.Windows;
using System.Collections.Generic;

using CommonLib.HelperCode;

namespace MapLib
{

    public static class ConvexHull
    {

        public static List<Point> GenerateConvexHull(IEnumerable<Point> points)
        {
            if (points == null)
            {
                throw new ArgumentNullException("points");
            }

            if (points.CountIsGreaterOrEqualTo(2) == false)
            {
                throw new ArgumentException("points must have some data");
            }

            PointInPlane[] ps = points.Select(p => new PointInPlane(p.X, p.Y)).ToArray();
            int PC = ps.Length;
            // After sorting, ps[0] has the smallest x (smallest y among ties) and ps[PC - 1] the
            // largest x (largest y among ties). The PointInPlane[] is passed as
            // Ordered<PointInPlane>[] through array covariance, and swaps only move elements
            // within that same array.
            Polysort.Quicksort(ps);
            PointInPlane LM = ps[0];
            PointInPlane RM = ps[PC - 1];
            // The sorted ends are equal only when every point has the same coordinates, so the
            // hull collapses to one point.
            if (LM.Equals(RM))
            {
                return new List<Point> { new Point(LM.x, LM.y) };
            }

            // Both rings start with LM. Points strictly on one side of the line LM→RM go to one
            // ring, and points on the line, including LM and RM themselves, are dropped. Example:
            // Area2((0,0),(2,0),(1,1)) is 2, so (1,1) joins below.
            var above = new CircularDoubleLinkedList<PointInPlane>(LM);
            var below = new CircularDoubleLinkedList<PointInPlane>(LM);
            for (int i = 0; i < PC; i++)
            {
                var area2 = PointInPlane.Area2(LM, RM, ps[i]);
                if (area2 > 0)
                {
                    // Append inserts after the node just added, because below is moved to the new
                    // node each time, so this ring keeps ascending x order after LM.
                    below = below.Append(new CircularDoubleLinkedList<PointInPlane>(ps[i]));
                }
                else if (area2 < 0)
                {
                    // Prepend inserts before the current head and above becomes that node, so
                    // reading forward gives descending x ending at LM.
                    above = above.Prepend(new CircularDoubleLinkedList<PointInPlane>(ps[i]));
                }
            }

            // Reading forward, above now runs RM, its side's points by descending x, then LM.
            // below runs LM, its side's points by ascending x, then RM; .Next moves below from the
            // appended RM back to LM.
            above = above.Prepend(new CircularDoubleLinkedList<PointInPlane>(RM));
            below = below.Append(new CircularDoubleLinkedList<PointInPlane>(RM)).Next;

            eliminate(above);
            eliminate(below);
            // Each ring still ends with the other ring's first point (LM after above, RM after
            // below) unless pruning removed it. Deleting these copies keeps the joined result free
            // of repeated endpoints.
            if (above.Prev.val.Equals(below.val))
            {
                above.Prev.Delete();
            }

            if (below.Prev.val.Equals(above.val))
            {
                below.Prev.Delete();
            }

            // The output starts at RM, runs through above's points to LM, then through below's
            // points back toward RM.
            PointInPlane[] ps_hull = new PointInPlane[above.Size() + below.Size()];

            above.CopyInto(ps_hull, 0);
            below.CopyInto(ps_hull, above.Size());

            return ps_hull.Select(r => new Point(r.x, r.y)).ToList();
        }

        /// <summary>
        /// Prunes a ring in place by testing each window of three consecutive nodes. next is
        /// captured as the original last node before any deletion happens.
        /// </summary>
        private static void eliminate(CircularDoubleLinkedList<PointInPlane> start)
        {
            var prev = start;
            var next = start.Prev;
            bool reachedLastNode = false;

            // reachedLastNode is set once the walk reaches the node that was last in the ring. The loop
            // ends when the walk wraps back to start after that.
            while (!((prev.Next.Equals(start)) && reachedLastNode))
            {
                if (prev.Next == next)
                {
                    reachedLastNode = true;
                }

                // A negative turn keeps the middle node and advances. A zero or positive turn
                // deletes it and steps back one node, so the earlier triple is checked again
                // against its new neighbour.
                if (PointInPlane.Area2(prev.val, prev.Next.val, prev.Next.Next.val) < 0)
                {
                    prev = prev.Next;
                }
                else
                {
                    prev.Next.Delete();
                    prev = prev.Prev;
                }
            }

        }
    }

    /// <summary>
    /// Point with double coordinates, ordered by x and then y. Equals is an exact coordinate
    /// comparison overload and does not override object.Equals.
    /// </summary>
    class PointInPlane : Ordered<PointInPlane>
    {
        private static readonly Random RND = new Random();

        public double x, y;

        public PointInPlane(double x, double y)
        {
            this.x = x;
            this.y = y;
        }

        public override string ToString()
        {
            return ($"({x}, {y})");
        }

        /// <summary>
        /// Returns integer coordinates in [0, w) and [0, h) from one shared Random instance.
        /// </summary>
        public static PointInPlane Random(int w, int h)
        {
            return new PointInPlane(RND.Next(w), RND.Next(h));
        }

        public bool Equals(PointInPlane p2)
        {
            return this.x == p2.x && this.y == p2.y;
        }

        public override bool Less(Ordered<PointInPlane> o2)
        {
            PointInPlane that = (PointInPlane)o2;
            return this.x < that.x || this.x == that.x && this.y < that.y;
        }

        /// <summary>
        /// Twice the signed area of triangle p0, p1, p2. It is positive when p2 lies
        /// counterclockwise of p0→p1 in a y-up frame, negative when clockwise and zero when the
        /// points are collinear.
        /// </summary>
        public static double Area2(PointInPlane p0, PointInPlane p1, PointInPlane p2)
        {
            return p0.x * (p1.y - p2.y) + p1.x * (p2.y - p0.y) + p2.x * (p0.y - p1.y);
        }
    }

    /// <summary>
    /// Each node also serves as a handle to its whole ring; a new node links to itself, forming a
    /// ring of one.
    /// </summary>
    class CircularDoubleLinkedList<T>
    {
        public CircularDoubleLinkedList<T> Prev { get; private set; }
        public CircularDoubleLinkedList<T> Next { get; private set; }
        public T val;

        public CircularDoubleLinkedList(T val)
        {
            this.val = val;
            this.Next = this.Prev = this;
        }

        /// <summary>
        /// Unlinks this node from its neighbours and clears its own links, so it can no longer be
        /// used as a ring handle.
        /// </summary>
        public void Delete()
        {
            this.Next.Prev = this.Prev;
            this.Prev.Next = this.Next;
            this.Next = this.Prev = null;
        }

        public CircularDoubleLinkedList<T> Prepend(CircularDoubleLinkedList<T> elt)
        {
            elt.Next = this;
            elt.Prev = this.Prev;
            this.Prev.Next = elt;
            this.Prev = elt;
            return elt;
        }

        public CircularDoubleLinkedList<T> Append(CircularDoubleLinkedList<T> elt)
        {
            elt.Prev = this;
            elt.Next = this.Next;
            this.Next.Prev = elt;
            this.Next = elt;
            return elt;
        }

        public int Size()
        {
            int size = 0;
            CircularDoubleLinkedList<T> x = this;
            do
            {
                size++;
                x = x.Next;
            } while (x != this);
            return size;
        }

        public void PrintFwd()
        {
            CircularDoubleLinkedList<T> x = this;
            do
            {
                Console.WriteLine(x.val);
                x = x.Next;
            } while (x != this);
            Console.WriteLine();
        }

        /// <summary>
        /// Writes values forward from this node, starting at index i. vals needs at least Size()
        /// slots from i.
        /// </summary>
        public void CopyInto(T[] vals, int i)
        {
            CircularDoubleLinkedList<T> x = this;
            do
            {
                vals[i++] = x.val;
                x = x.Next;
            } while (x != this);
        }
    }

    class Polysort
    {
        private static void swap<T>(T[] arr, int s, int t)
        {
            T SAVED = arr[s]; arr[s] = arr[t]; arr[t] = SAVED;
        }

        /// <summary>
        /// Partitions around the middle element. After the loop, arr[a..right] holds nothing
        /// greater than the pivot and arr[left..b] nothing less, and each range is then sorted
        /// recursively. Equal keys may be reordered.
        /// </summary>
        private static void qsort<T>(Ordered<T>[] arr, int a, int b)
        { // sorts a..b 
            if (a < b)
            {
                int left = a, right = b;
                Ordered<T> pivot = arr[(left + right) / 2];

                while (left <= right)
                {
                    while (arr[left].Less(pivot)) left++;
                    while (pivot.Less(arr[right])) right--;
                    if (left <= right)
                    {
                        swap(arr, left, right);
                        left++; right--;
                    }
                }
                qsort(arr, a, right);
                qsort(arr, left, b);
            }
        }

        public static void Quicksort<T>(Ordered<T>[] arr)
        {
            // An empty array gives qsort(0, -1), which does nothing.
            qsort(arr, 0, arr.Length - 1);
        }
    }

    public abstract class Ordered<T>
    {
        // true iff "this" < "that"
        public abstract bool Less(Ordered<T> that);
    }
}
