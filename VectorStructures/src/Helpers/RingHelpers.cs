using CommonLib.HelperCode;
using Shapes2DHelper;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace VectorStructures.Helpers
{
    public class RingHelpers
    {
        //remove duplicates
        public static List<Point> RemoveDuplicatesFromRing(List<Point> ring)
        {

            // Only neighbouring points are compared, so a closing point equal to the first one is
            // kept.
            int c = ring.Count;
            //remove duplicates in ring            
            for (var i = 1; i < c; i++)
            {
                // Point equality is exact; near-equal coordinates from floating-point conversion
                // are not merged.
                if (ring[i] == ring[i - 1])
                {
                    // Removal is in place on the list passed in, and i steps back so the new
                    // neighbour is compared against the same kept point.
                    ring.RemoveAt(i);
                    i--;
                    c--;
                }
            }
            return ring;
        }

        public static List<Point> DistanceThresholdRing(List<Point> ring, double distance)
        {

            int c = ring.Count;
            //remove duplicates in ring            
            for (var i = 1; i < c; i++)
            {
                // Each point is measured against the last kept point, so a run of small steps
                // collapses until one step reaches distance, e.g. steps of 0.4 with distance 1
                // keep every third point.
                if (GeoCalcs.Distance(ring[i], ring[i - 1]) < distance)
                {
                    ring.RemoveAt(i);
                    i--;
                    c--;
                }
            }
            return ring;
        }


        public static List<List<Point>> RemoveIdenticalRings(List<List<Point>> boundariesList)
        {
            var ringsToRemove = new List<int>();
            // Later duplicates are removed and the first of each identical group is kept.
            for (var i = 0; i < boundariesList.Count - 1; i++)
            {
                if (!ringsToRemove.Contains(i))
                {
                    var ring1 = boundariesList[i];
                    for (var j = i + 1; j < boundariesList.Count; j++)
                    {
                        if (!ringsToRemove.Contains(j) && RingsAreIdenticalIrrespectiveOfOrder(ring1, boundariesList[j]))
                        {
                            ringsToRemove.Add(j);
                        }
                    }
                }
            }

            //remove identical rings
            ringsToRemove.Sort();
            // Removing from the highest index down keeps the remaining stored indices valid.
            for (var i = ringsToRemove.Count - 1; i >= 0; i--)
            {
                boundariesList.RemoveAt(ringsToRemove[i]);
            }

            return boundariesList;
        }

        public static bool RingsArePointForPointIdentical(List<Point> boundary1, List<Point> boundary2)
        {
            if (boundary1.Count != boundary2.Count)
            {
                return false;
            }

            for (var i = 0; i < boundary1.Count; i++)
            {
                if (boundary1[i].X == boundary2[i].X && boundary1[i].Y == boundary2[i].Y)
                {
                    continue;
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Both input lists lose their closing points in place, so the caller's rings change even
        /// when false is returned.
        /// </summary>
        public static bool RingsAreIdenticalIrrespectiveOfOrder(List<Point> boundary1, List<Point> boundary2)
        {
            //remove closing points
            while (boundary1.Count > 1 && boundary1[0] == boundary1[boundary1.Count - 1])
            {
                boundary1.RemoveAt(boundary1.Count - 1);
            }

            while (boundary2.Count > 1 && boundary2[0] == boundary2[boundary2.Count - 1])
            {
                boundary2.RemoveAt(boundary2.Count - 1);
            }
            //first check - same number of points
            if (boundary1.Count != boundary2.Count)
            {
                return false;
            }

            //sort
            var sortedBoundary1 = boundary1.OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
            var sortedBoundary2 = boundary2.OrderBy(p => p.X).ThenBy(p => p.Y).ToList();

            //return ture if they are identical in all ways
            return RingsArePointForPointIdentical(sortedBoundary1, sortedBoundary2);
        }

        /// <summary>
        /// Determines if a ring of points are fully contained within another ring of points.
        /// </summary>
        /// <param name="boundary">The containing ring. Doesn't have to specifically be a boundary, just polygonal in nature.</param>
        /// <param name="listOfPoints">The points to check for containment.</param>
        /// <returns>True if all the ordered points are within the containing ring.</returns>
        public static bool RingContainsAllPoints(List<Point> boundary, List<Point> listOfPoints)
        {
            foreach (var point1 in listOfPoints)
            {
                if (!PolygonMath.PointInPolygon(boundary, point1))
                {
                    return false;
                }
            }

            return true;
        }

        public static bool BoundaryContainsAnyPoint(IEnumerable<Point> boundary, IEnumerable<Point> listOfPoints)
        {

            foreach (var point1 in listOfPoints)
            {
                if (PolygonMath.PointInPolygon(boundary, point1))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Simply adds the first point of the ring to the end point of the ring if the ring is not already closed.
        /// </summary>
        /// <param name="ring">The points to close.</param>
        /// <returns>The points as a list but closed.</returns>
        public static List<Point> CloseRing(List<Point> ring)
        {
            // An empty ring throws here; at least one point is required.
            var ringFirst = ring[0];
            var ringLast = ring[ring.Count - 1];
            if (ringFirst.X != ringLast.X || ringFirst.Y != ringLast.Y)
            {
                ring.Add(ringFirst);
            }

            return ring;
        }

        public static bool RingsIntersect(List<Point> ring1, List<Point> ring2)
        {
            // Copies are closed so the caller's rings stay unchanged.
            var p1List = new List<Point>(ring1.ToArray());
            var p2List = new List<Point>(ring2.ToArray());

            // Close rings just in case they are not already closed.
            if (p1List[0] != p1List[p1List.Count - 1])
            {
                p1List.Add(p1List[0]);
            }

            if (p2List[0] != p2List[p2List.Count - 1])
            {
                p2List.Add(p2List[0]);
            }

            // For every segment in ring 1 find the intersection point with every segment in ring 2.
            for (var i = 0; i < p1List.Count - 1; i++)
            {
                var p1StartOfLine = p1List[i];
                var p1EndOfLine = p1List[i + 1];
                for (var j = 0; j < p2List.Count - 1; j++)
                {
                    var point = PolygonMath.FindIntersectionOfLineWithLineSegment(p1StartOfLine, p1EndOfLine, p2List[j], p2List[j + 1]);
                    // A NaN coordinate marks no crossing; any other result means the two edges
                    // meet.
                    if (!double.IsNaN(point.X) && !double.IsNaN(point.Y))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
