using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using VectorStructures.Boundaries;
using Shapes2DHelper;

namespace VectorStructures.Helpers
{
    public class MultiBoundaryHelpers
    {
        /// <summary>
        /// This takes a list of multiboundaries and sets the UTM values on all of them.
        /// </summary>
        /// <param name="multiBoundaries"></param>
        /// <param name="utmZone"></param>
        /// <param name="utmNs"></param>
        /// <returns></returns>
        public static List<MultiBoundary> SetUtm(List<MultiBoundary> multiBoundaries, int utmZone, string utmNs)
        {
            for (int i = 0; i < multiBoundaries.Count; i++)
            {
                // Each entry is changed in place and written back, so the caller's list and its
                // multiboundaries are modified, not copied.
                multiBoundaries[i] = MultiBoundaryHelpers.SetUtm(multiBoundaries[i], utmZone, utmNs);
            }
            return multiBoundaries;
        }

        /// <summary>
        /// This sets the UTM zone and UTM North/South values on a multiboundary.
        /// </summary>
        /// <param name="multiBoundary"></param>
        /// <param name="utmZone"></param>
        /// <param name="utmNs"></param>
        /// <returns></returns>
        public static MultiBoundary SetUtm(MultiBoundary multiBoundary, int utmZone, string utmNs)
        {
            if (multiBoundary != null)
            {
                multiBoundary.UtmZone = utmZone;
                multiBoundary.UtmNs = utmNs;
                if (multiBoundary.Boundaries != null && multiBoundary.Boundaries.Count > 0)
                {
                    for (int i = 0; i < multiBoundary.Boundaries.Count; i++)
                    {
                        // Regions are updated too, so the zone and hemisphere stay the same on the
                        // multiboundary and every region in it.
                        multiBoundary.Boundaries[i] = SingleBoundaryHelpers.SetUtm(multiBoundary.Boundaries[i], utmZone, utmNs);
                    }
                }
            }
            return multiBoundary;
        }


        /// <summary>
        /// This function takes a lists of lists of points (as a List&gt;List&gt;Point&gt;) and creates a list
        /// of multiboundaries from this. It does this by checking for any inner bounaries and adding them.
        /// </summary>
        /// <param name="boundaries"></param>
        /// <returns></returns>
        public static List<MultiBoundary> CreateMultiBoundariesFromPointLists(List<List<Point>> boundaries)
        {
            List<MultiBoundary> results = new List<MultiBoundary>();
            List<List<Point>> innersList = new List<List<Point>>();
            //Order the boundaries by themselves by area desc'ing
            List<List<Point>> boundariesList = boundaries.OrderByDescending(l => PolygonMath.PolygonArea(l)).ToList();
            for (int i = 0; i < boundariesList.Count; i++)
            {
                //Where we don't have the boundary in our inners list, we start creating our new object:
                if (!innersList.Contains(boundariesList[i]))
                {
                    MultiBoundary newMulti = new MultiBoundary()
                    {
                        BoundaryName = "Un-named boundary",
                        Boundaries = new List<SingleBoundary>() { new SingleBoundary() { BoundaryName = "Un-named region", Boundary = boundariesList[i] } }
                    };
                    //If there are more boundaries left, look to see if any boundaries after this one are inside it.
                    if (i < boundariesList.Count - 1)
                    {
                        //The boundaries are in order by enclosed area descending (we look for any areas of the list placed AFTER this one).
                        //only check the boundaries after one in the list to check if they are interiors.
                        for (int j = i + 1; j < boundariesList.Count; j++)
                        {
                            // A ring is taken as an inner ring if any of its points lies inside
                            // the current ring, so a ring that only partly overlaps is still
                            // counted as a hole.
                            if (RingHelpers.BoundaryContainsAnyPoint(boundariesList[i], boundariesList[j]))
                            {
                                // A ring can be added as an inner ring to more than one larger
                                // ring, since the list of claimed rings is not checked before this
                                // test.
                                innersList.Add(boundariesList[j]);
                                // InnerRings is created lazily, so a multiboundary built here with
                                // no holes keeps InnerRings as null.
                                if (newMulti.Boundaries[0].InnerRings == null) { newMulti.Boundaries[0].InnerRings = new List<List<Point>>(); }
                                newMulti.Boundaries[0].InnerRings.Add(boundariesList[j]);
                            }
                        }
                    }
                    results.Add(newMulti);
                }
            }
            //Finally we return our list of MultiBoundaries.
            return results;
        }


        /// <summary>
        /// This returns the area enclosed by all multiBoundaries by adding together their multi-boundaries.
        /// </summary>
        /// <param name="multiBoundaries"></param>
        /// <returns></returns>
        public static double AreaOfMultiBoundaries(List<MultiBoundary> multiBoundaries)
        {
            double result = 0.0;
            foreach (MultiBoundary mB in multiBoundaries)
            {
                result += AreaOfMultiBoundary(mB);
            }
            return result;
        }


        /// <summary>
        /// This returns the area enclosed by a single mulitboundary by totalling the areas of its boundary and inner rings.
        /// </summary>
        /// <param name="multiBoundary"></param>
        /// <returns></returns>
        public static double AreaOfMultiBoundary(MultiBoundary multiBoundary)
        {
            double result = 0.0;
            if (multiBoundary != null && multiBoundary.Boundaries != null)
            {
                foreach (SingleBoundary sB in multiBoundary.Boundaries)
                {
                    // Area is the outer ring less each inner ring, per region. For example an
                    // outer ring of 100 with holes of 10 and 5 gives 85. This assumes PolygonArea
                    // returns a value of the same sign for outer and inner rings.
                    result += PolygonMath.PolygonArea(sB.Boundary);
                    if (sB.InnerRings != null && sB.InnerRings.Count > 0)
                    {
                        foreach (List<Point> innerRing in sB.InnerRings)
                        {
                            result -= PolygonMath.PolygonArea(innerRing);
                        }
                    }
                }
            }
            return result;
        }


        /// <summary>
        /// This returns the number of nodes making up all muliboundaries by adding the multiboundaries together.
        /// </summary>
        /// <param name="multiBoundaries"></param>
        /// <returns></returns>
        public static int NodeCountOfMultiBoundaries(List<MultiBoundary> multiBoundaries)
        {
            int result = 0;
            foreach (MultiBoundary mB in multiBoundaries)
            {
                result += NodeCountOfMultiBoundary(mB);
            }
            return result;
        }


        /// <summary>
        /// This returns the number of nodes making up a single multiboundary by adding together the node count of a boundary and its inner rings.
        /// </summary>
        /// <param name="multiBoundary"></param>
        /// <returns></returns>
        public static int NodeCountOfMultiBoundary(MultiBoundary multiBoundary)
        {
            int result = 0;
            if (multiBoundary != null && multiBoundary.Boundaries != null)
            {
                foreach (SingleBoundary sB in multiBoundary.Boundaries)
                {
                    // A region with a null Boundary throws here; only the multiboundary and its
                    // region list are checked for null.
                    result += sB.Boundary.Count;
                    if (sB.InnerRings != null && sB.InnerRings.Count > 0)
                    {
                        foreach (List<Point> innerRing in sB.InnerRings)
                        {
                            result += innerRing.Count;
                        }
                    }
                }
            }
            return result;
        }


        /// <summary>
        /// This clones a multiboundary list with controlled criteria.
        /// </summary>
        /// <param name="multiBoundaries"></param>
        /// <returns></returns>
        public static List<MultiBoundary> CloneMultiBoundaries(List<MultiBoundary> multiBoundaries)
        {
            List<MultiBoundary> results = new List<MultiBoundary>(multiBoundaries.Count);
            foreach (MultiBoundary mB in multiBoundaries)
            {
                // Null entries and multiboundaries with no regions are left out, so the returned
                // list can be shorter than the input and indexes may not line up.
                if (mB != null && mB.Boundaries != null && mB.Boundaries.Count > 0) { results.Add(CloneMultiBoundary(mB)); }
            }
            return results;
        }


        /// <summary>
        /// This clones a multiboundary maintaining any inner rings.
        /// </summary>
        /// <param name="multiBoundary"></param>
        /// <returns></returns>
        public static MultiBoundary CloneMultiBoundary(MultiBoundary multiBoundary)
        {
            MultiBoundary result = new MultiBoundary()
            {
                BoundaryName = multiBoundary.BoundaryName,
                UtmZone = multiBoundary.UtmZone,
                UtmNs = multiBoundary.UtmNs,
                Tag = multiBoundary.Tag
            };
            if (multiBoundary.Boundaries != null && multiBoundary.Boundaries.Count > 0)
            {
                result.Boundaries = new List<SingleBoundary>(multiBoundary.Boundaries.Count);
                for (int i = 0; i < multiBoundary.Boundaries.Count; i++)
                {
                    SingleBoundary sB = SingleBoundaryHelpers.CloneSingleBoundary(multiBoundary.Boundaries[i]);
                    // Regions whose cloned outer ring is null or empty are dropped from the copy.
                    if (sB != null && sB.Boundary != null && sB.Boundary.Count > 0) { result.Boundaries.Add(sB); }
                }
            }
            return result;
        }


        /// <summary>
        /// This reduces the node count by simplifying each multiBoundary with the Douglass Pecker algorithm.
        /// </summary>
        /// <param name="multiBoundaries"></param>
        /// <param name="tolerance"></param>
        /// <returns></returns>
        public static List<MultiBoundary> SimplifyMultiBoundaries(List<MultiBoundary> multiBoundaries, double tolerance)
        {
            // A tolerance of zero or less returns the input list itself, not a copy, so later
            // changes by the caller affect the original.
            if (tolerance > 0.0)
            {
                // The work is done on clones because SimplifyMultiBoundary overwrites rings in
                // place.
                List<MultiBoundary> results = CloneMultiBoundaries(multiBoundaries);
                for (int i = 0; i < results.Count; i++)
                {
                    results[i] = MultiBoundaryHelpers.SimplifyMultiBoundary(results[i], tolerance);
                }
                // Rings with fewer than three points no longer enclose an area, so regions and
                // holes reduced below that by simplification are removed.
                results = MultiBoundaryHelpers.PruneMultiBoundaries(results, 3);
                return results;
            }
            else { return multiBoundaries; }

        }


        /// <summary>
        /// This simplifies the number of nodes making up a multiboundary by applying the Douglass Pecker algorithm.
        /// </summary>
        /// <param name="multiBoundary"></param>
        /// <param name="tolerance"></param>
        /// <returns></returns>
        public static MultiBoundary SimplifyMultiBoundary(MultiBoundary multiBoundary, double tolerance)
        {
            if (multiBoundary != null && multiBoundary.Boundaries != null)
            {
                for (int i = 0; i < multiBoundary.Boundaries.Count; i++)
                {
                    multiBoundary.Boundaries[i].Boundary = LineSimplifier.DouglasPeuckerRingReduction(multiBoundary.Boundaries[i].Boundary, tolerance);
                    if (multiBoundary.Boundaries[i].InnerRings != null && multiBoundary.Boundaries[i].InnerRings.Count > 0)
                    {
                        for (int j = 0; j < multiBoundary.Boundaries[i].InnerRings.Count; j++)
                        {
                            multiBoundary.Boundaries[i].InnerRings[j] = LineSimplifier.DouglasPeuckerRingReduction(multiBoundary.Boundaries[i].InnerRings[j], tolerance);
                        }
                    }
                }
            }
            return multiBoundary;
        }


        /// <summary>
        /// This reduces the node count by removing colinear points on all multiBoundaries.
        /// </summary>
        /// <param name="multiBoundaries"></param>
        /// <returns></returns>
        public static List<MultiBoundary> DecolinearizeMultiBoundaries(List<MultiBoundary> multiBoundaries)
        {
            List<MultiBoundary> results = CloneMultiBoundaries(multiBoundaries);
            for (int i = 0; i < results.Count; i++)
            {
                results[i] = MultiBoundaryHelpers.DecolinearizeMultiBoundary(results[i]);
            }
            // As with simplifying, rings cut below three points by removing colinear points are
            // pruned.
            results = MultiBoundaryHelpers.PruneMultiBoundaries(results, 3);
            return results;
        }


        /// <summary>
        /// This removes all colinear points in a multiboundary
        /// </summary>
        /// <param name="multiBoundary"></param>
        /// <returns></returns>
        public static MultiBoundary DecolinearizeMultiBoundary(MultiBoundary multiBoundary)
        {
            if (multiBoundary != null && multiBoundary.Boundaries != null)
            {
                for (int i = 0; i < multiBoundary.Boundaries.Count; i++)
                {
                    multiBoundary.Boundaries[i].Boundary = LineSimplifier.RemoveColinearPointsFromRing(multiBoundary.Boundaries[i].Boundary);
                    if (multiBoundary.Boundaries[i].InnerRings != null && multiBoundary.Boundaries[i].InnerRings.Count > 0)
                    {
                        for (int j = 0; j < multiBoundary.Boundaries[i].InnerRings.Count; j++)
                        {
                            multiBoundary.Boundaries[i].InnerRings[j] = LineSimplifier.RemoveColinearPointsFromRing(multiBoundary.Boundaries[i].InnerRings[j]);
                        }
                    }
                }
            }
            return multiBoundary;
        }


        /// <summary>
        /// This attempts to smooth the number of nodes in all multiboundaries by applying a smooth algorithm.
        /// </summary>
        /// <param name="multiBoundaries"></param>
        /// <param name="centerWeight"></param>
        /// <returns></returns>
        public static List<MultiBoundary> SmoothMultiBoundaries(List<MultiBoundary> multiBoundaries, double centerWeight)
        {
            // A centre weight of 1 or more gives no smoothing, so the input list is returned
            // uncopied.
            if (centerWeight < 1.0)
            {
                List<MultiBoundary> results = CloneMultiBoundaries(multiBoundaries);
                for (int i = 0; i < results.Count; i++)
                {
                    results[i] = MultiBoundaryHelpers.SmoothMultiBoundary(results[i], centerWeight);
                }
                return results;
            }
            else { return multiBoundaries; }
        }


        /// <summary>
        /// This does the work of smoothing the boundary and any inner rings in a multiBoundary
        /// </summary>
        /// <param name="multiBoundary"></param>
        /// <param name="centerWeight"></param>
        /// <returns></returns>
        public static MultiBoundary SmoothMultiBoundary(MultiBoundary multiBoundary, double centerWeight)
        {
            if (centerWeight < 1.0 && multiBoundary != null && multiBoundary.Boundaries != null)
            {
                for (int i = 0; i < multiBoundary.Boundaries.Count; i++)
                {
                    multiBoundary.Boundaries[i].Boundary = smoothList(multiBoundary.Boundaries[i].Boundary, centerWeight);
                    if (multiBoundary.Boundaries[i].InnerRings != null && multiBoundary.Boundaries[i].InnerRings.Count > 0)
                    {
                        for (int j = 0; j < multiBoundary.Boundaries[i].InnerRings.Count; j++)
                        {
                            multiBoundary.Boundaries[i].InnerRings[j] = smoothList(multiBoundary.Boundaries[i].InnerRings[j], centerWeight);
                        }
                    }
                }
            }
            return multiBoundary;
        }


        /// <summary>
        /// This applies the smoothing algorithm to a list of points representing the boundary or its inner rings.
        /// </summary>
        /// <param name="list"></param>
        /// <param name="centerWeight"></param>
        /// <returns></returns>
        private static List<Point> smoothList(List<Point> list, double centerWeight)
        {
            List<Point> pasteListOfPoints = new List<Point>(list.ToArray());

            // The weight not kept on the centre point is split evenly between its two neighbours.
            // For example centerWeight 0.5 gives 0.25 for each neighbour, and the three weights
            // always add to 1.
            double remainingWeight = (1.0 - centerWeight) / 2.0;
            // The first and last points are left as they are, since they have only one neighbour
            // in the list; the ring is not treated as wrapping around.
            for (int i = 1; i < list.Count - 1; i++)
            {
                // Neighbours are read from the original list, not from the results, so each point
                // is smoothed from unsmoothed values and the order of the pass does not matter.
                pasteListOfPoints[i] = new Point(
                    list[i - 1].X * remainingWeight + list[i].X * centerWeight + list[i + 1].X * remainingWeight,
                    list[i - 1].Y * remainingWeight + list[i].Y * centerWeight + list[i + 1].Y * remainingWeight);
            }
            return pasteListOfPoints;
        }


        /// <summary>
        /// This removes any boundaries where the boundary on an inner ring has less than the 
        /// number of nodes as specified as a parameter to this function.
        /// </summary>
        /// <param name="multiBoundaries"></param>
        /// <param name="minNodes"></param>
        /// <returns></returns>
        public static List<MultiBoundary> PruneMultiBoundaries(List<MultiBoundary> multiBoundaries, int minNodes)
        {
            for (int i = 0; i < multiBoundaries.Count; i++)
            {
                multiBoundaries[i] = MultiBoundaryHelpers.PruneMultiBoundary(multiBoundaries[i], minNodes);
            }
            return multiBoundaries;
        }


        /// <summary>
        /// This removes any boundaries where the boundary on an inner ring has less than the 
        /// number of nodes as specified as a parameter to this function.
        /// </summary>
        /// <param name="multiBoundary"></param>
        /// <param name="minNodes"></param>
        /// <returns></returns>
        public static MultiBoundary PruneMultiBoundary(MultiBoundary multiBoundary, int minNodes)
        {
            // The pruned result and its regions keep their name, UtmZone, UtmNs and Tag.
            // BoundaryName is read before the null check, so a null multiboundary throws here.
            MultiBoundary result = new MultiBoundary() { BoundaryName = multiBoundary.BoundaryName, UtmZone = multiBoundary.UtmZone, UtmNs = multiBoundary.UtmNs, Tag = multiBoundary.Tag, Boundaries = new List<SingleBoundary>() };
            if (multiBoundary != null && multiBoundary.Boundaries != null)
            {
                foreach (SingleBoundary sepBound in multiBoundary.Boundaries)
                {
                    //The boundary is the important thing - we only copy the inner rings in.
                    if (sepBound.Boundary != null && sepBound.Boundary.Count >= minNodes)
                    {
                        SingleBoundary newSepBound = new SingleBoundary()
                        {
                            BoundaryName = sepBound.BoundaryName,
                            Boundary = sepBound.Boundary,
                            InnerRings = new List<List<Point>>(),
                            UtmZone = sepBound.UtmZone,
                            UtmNs = sepBound.UtmNs,
                            Tag = sepBound.Tag
                        };
                        //The inner rings are optional.
                        if (sepBound.InnerRings != null && sepBound.InnerRings.Count > 0)
                        {
                            foreach (List<Point> innerRing in sepBound.InnerRings)
                            {
                                if (innerRing != null && innerRing.Count >= minNodes) { newSepBound.InnerRings.Add(innerRing); }
                            }
                        }
                        result.Boundaries.Add(newSepBound);
                    }
                }
            }
            return result;
        }


        /// <summary>
        /// This removes any consecutive duplicates from all multiboundaries if all of the SingleBoundaries make up that multiboundary remain intract.
        /// Multiboundaries left with no boundaries are removed from the list.
        /// </summary>
        /// <param name="multiBoundaries"></param>
        /// <returns></returns>
        public static List<MultiBoundary> RemoveConsecutiveDuplicatesFromMultiBoundaries(List<MultiBoundary> multiBoundaries)
        {
            List<MultiBoundary> results = CloneMultiBoundaries(multiBoundaries);

            // Removing at i shifts later items down one, so the cached bound j and the index i
            // both step back; without i-- the multiboundary that slides into slot i would be
            // skipped, and without j-- the loop would read past the end.
            for (int j = results.Count, i = 0; i < j; i++)
            {
                MultiBoundary result = RemoveConsecutiveDuplicatesFromMultiBoundary(results[i]);
                if (result != null) { results[i] = result; }
                else
                {
                    results.RemoveAt(i);
                    j--; i--;
                }
            }
            return results;
        }


        /// <summary>
        /// This removes any consecutive duplicates from a multiboundary as long as at least one boundary is left making up that multiboundary.
        /// </summary>
        /// <param name="multiBoundary"></param>
        /// <returns></returns>
        public static MultiBoundary RemoveConsecutiveDuplicatesFromMultiBoundary(MultiBoundary multiBoundary)
        {
            MultiBoundary result = MultiBoundaryHelpers.CloneMultiBoundary(multiBoundary);

            // Same remove-and-step-back pattern as the list version: when a region comes back null
            // it is dropped, and i and j are decremented so the next region is not skipped and the
            // bound stays in range.
            for (int j = result.Boundaries.Count, i = 0; i < j; i++)
            {
                SingleBoundary singleBoundary = SingleBoundaryHelpers.RemoveConsecutiveDuplicatesFromSingleBoundary(result.Boundaries[i]);
                if (singleBoundary != null) { result.Boundaries[i] = singleBoundary; }
                else
                {
                    result.Boundaries.RemoveAt(i);
                    j--; i--;
                }
            }
            // Null, not an empty multiboundary, is the signal the list version uses to drop this
            // entry, so callers must check for null.
            if (result.Boundaries.Count == 0) { return null; }
            else { return result; }
        }

        /// <summary>
        /// This removes points from multiboundaries where the points are within a threshold distance from each other on singleBoundaries and inner rings.
        /// Multiboundaries left with no boundaries are removed from the list.
        /// </summary>
        /// <param name="multiBoundaries"></param>
        /// <param name="distance"></param>
        /// <returns></returns>
        public static List<MultiBoundary> DistanceThresholdMultiBoundaries(List<MultiBoundary> multiBoundaries, double distance)
        {
            List<MultiBoundary> results = CloneMultiBoundaries(multiBoundaries);
            // Multiboundaries whose every region is thinned away come back null and are removed
            // here, with i and j stepped back so no entry is skipped and the loop stays inside the
            // shrinking list.
            for (int j = results.Count, i = 0; i < j; i++)
            {
                MultiBoundary result = DistanceThresholdMultiBoundary(results[i], distance);
                if (result != null) { results[i] = result; }
                else
                {
                    results.RemoveAt(i);
                    j--; i--;
                }
            }
            return results;
        }

        /// <summary>
        /// This removes points from a multiboundary where the points are within a threshold distance from each other on singleBoundaries and inner rings, so long as it doesn't remove all singleboundaries.
        /// </summary>
        /// <param name="multiBoundary"></param>
        /// <param name="distance"></param>
        /// <returns></returns>
        public static MultiBoundary DistanceThresholdMultiBoundary(MultiBoundary multiBoundary, double distance)
        {
            MultiBoundary result = MultiBoundaryHelpers.CloneMultiBoundary(multiBoundary);
            // Regions that the single-boundary thinning returns as null are dropped, with i and j
            // stepped back after each removal.
            for (int j = result.Boundaries.Count, i = 0; i < j; i++)
            {
                SingleBoundary singleBoundary = SingleBoundaryHelpers.DistanceThresholdSingleBoundary(result.Boundaries[i], distance);
                if (singleBoundary != null) { result.Boundaries[i] = singleBoundary; }
                else
                {
                    result.Boundaries.RemoveAt(i);
                    j--; i--;
                }
            }
            if (result.Boundaries.Count == 0)
            {
                // Returning null lets the list-level caller remove this multiboundary entirely
                // rather than keep one with no regions.
                return null;
            }
            else { return result; }
        }


        /// <summary>
        /// This scales all multiBoundaries' singleBoundaries' vertex values up by scaleFactor away from the point (0,0)
        /// </summary>
        /// <param name="multiBoundaries"></param>
        /// <param name="scaleFactor"></param>
        /// <returns></returns>
        public static List<MultiBoundary> ScaleBoundaryValues(List<MultiBoundary> multiBoundaries, double scaleFactor)
        {
            // Each multiboundary is rebuilt, not changed in place, so the input list is left as it
            // was.
            return multiBoundaries.Select(m => MultiBoundaryHelpers.ScaleBoundaryValues(m, scaleFactor)).ToList();
        }

        /// <summary>
        /// This scales the singleBoundaries making up a multiBoundary by scaleFactor away from point (0,0).
        /// </summary>
        /// <param name="multiBoundary"></param>
        /// <param name="scaleFactor"></param>
        /// <returns></returns>
        public static MultiBoundary ScaleBoundaryValues(MultiBoundary multiBoundary, double scaleFactor)
        {
            // Only the name is carried over; UTM values and Tag are not copied onto the scaled
            // result.
            MultiBoundary result = new MultiBoundary() { BoundaryName = multiBoundary.BoundaryName };
            // Count is never below zero, so this only checks for null, and an empty region list
            // still gives an empty list rather than null.
            if (multiBoundary.Boundaries != null && multiBoundary.Boundaries.Count >= 0)
            {
                result.Boundaries = new List<SingleBoundary>();
                foreach (SingleBoundary sepBound in multiBoundary.Boundaries)
                {
                    result.Boundaries.Add(SingleBoundaryHelpers.ScaleBoundaryValues(sepBound, scaleFactor));
                }
            }
            return result;
        }


        /// <summary>
        /// Indexing the boundaries so that boundaries are selected in the correct order after being loaded in from file is hard work
        /// since boundaries aren't ordered. So we assign an Id to the boundary where Id is the integer count through all boundaries.
        /// This also allows us to pass selected boundaries to code in this file more easily without me coding secret ways to tag boundaries!
        /// Here this function returns the list of boundary Ids, where each boundary has a single Id.
        /// The indexing as it currently stands may seem a little bit weird in that I'm just count through all boundaries found in all multiboundaries and their
        /// singleboundaries. So consider a process whereby that count is recorded as a dictionary entry for boundary Id with the corresponding boundary as the value.
        /// This positions us to get the single boundary from whence it came when provided with the key, aka Id, that we have passed in as a boundary selected.
        /// </summary>
        /// <param name="multiBoundaries"></param>
        /// <returns></returns>
        public static List<int> GetListOfMultiBoundaryIds(List<MultiBoundary> multiBoundaries)
        {
            List<int> results = new List<int>();
            int id = 0;
            foreach (MultiBoundary mB in multiBoundaries)
            {
                // The id is a running count across all regions in all multiboundaries, in list
                // order. For example two multiboundaries with 2 and 3 regions give ids 0 to 4.
                if (mB.Boundaries != null && mB.Boundaries.Count >= 0)
                {
                    foreach (SingleBoundary sepB in mB.Boundaries)
                    {
                        results.Add(id);
                        id++;
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// In addition to getting the ids of the boundaries in the boundary list, this function indexes the boundaries from low to high id.
        /// This is so that we reference them in the order used in the call to the function, and maintains that wherever possible, despite the fact that
        /// we can't maintain their order in the boundaries list, and though I am not thinking that we need to.
        /// This function returns an ascending dictionary of boundaries referenced by their Ids. it also stores the area of that boundary, because
        /// we need that to compare boundaries later on, so that we can compare these boundaries with their new counterparts. This maintenance of area lets
        /// us compere the boundaries.
        /// </summary>
        /// <param name="multiBoundaries"></param>
        /// <returns></returns>
        public static Dictionary<int, double> GetListOfAreasById(List<MultiBoundary> multiBoundaries)
        {
            Dictionary<int, double> results = new Dictionary<int, double>();
            int id = 0;
            foreach (MultiBoundary mB in multiBoundaries)
            {
                if (mB != null && mB.Boundaries != null)
                {
                    foreach (SingleBoundary sepB in mB.Boundaries)
                    {
                        double area = 0.0;
                        // Rings of two points or fewer enclose no area and get 0; inner rings are
                        // not subtracted, so this is the outer ring's area only.
                        if (sepB.Boundary != null && sepB.Boundary.Count > 2)
                        {
                            area += PolygonMath.PolygonArea(sepB.Boundary);
                        }
                        results.Add(id, area);
                        id++;
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Get the multiBoundary from the list of multiboundaries passed in that holds the given SingleBoundary.
        /// </summary>
        /// <param name="multiBoundaries"></param>
        /// <param name="singleBoundary"></param>
        /// <returns></returns>
        public static MultiBoundary GetSingleBoundaryParent(List<MultiBoundary> multiBoundaries, SingleBoundary singleBoundary)
        {
            foreach (MultiBoundary mB in multiBoundaries)
            {
                if (mB != null && mB.Boundaries != null)
                {
                    foreach (SingleBoundary sB in mB.Boundaries)
                    {
                        // Matching is by reference, so a cloned region is not found in the list it
                        // came from.
                        if (object.ReferenceEquals(singleBoundary, sB)) { return mB; }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Removes the region whose running id matches, counting across all multiboundaries in
        /// order as GetListOfMultiBoundaryIds does. Ids are counted over the cloned list, which has
        /// dropped null or empty multiboundaries. An id that matches nothing returns the clone
        /// unchanged.
        /// </summary>
        public static List<MultiBoundary> RemoveBoundaryFromMultiBoundaries(List<MultiBoundary> multiBoundaries, int indexOfBoundaryToDelete)
        {
            List<MultiBoundary> results = CloneMultiBoundaries(multiBoundaries);
            int boundaryId = 0;
            for (int j = results.Count, mBIndex = 0; mBIndex < j; mBIndex++)
            {
                if (results[mBIndex].Boundaries != null)
                {
                    int sBIndex = results[mBIndex].Boundaries.Count;
                    if (sBIndex > 0)
                    {
                        for (int sepBIndex = 0; sepBIndex < sBIndex; sepBIndex++)
                        {
                            if (indexOfBoundaryToDelete == boundaryId)
                            {
                                results[mBIndex].Boundaries.RemoveAt(sepBIndex);
                                //Check to see if this multiboundary is empty because there are no constituent singleboundaries in the list:
                                if (results[mBIndex].Boundaries.Count == 0) { results.RemoveAt(mBIndex); }
                                //also break the loop here, because we have completed the deletion:
                                return results;
                            }
                            boundaryId++;
                        }
                    }
                }
            }
            return results;
        }


        /// <summary>
        /// This takes a list of multiBoundaries and orients their boundaries to run clockwise and their inner rings anticlockwise for checking for overlaps, unions and intersections.
        /// </summary>
        /// <param name="multiBoundaries"></param>
        /// <returns></returns>
        public static List<MultiBoundary> OrientMultiBoundariesCorrectly(List<MultiBoundary> multiBoundaries)
        {
            List<MultiBoundary> result = new List<MultiBoundary>(multiBoundaries.Count);
            foreach (MultiBoundary mB in multiBoundaries) { result.Add(OrientMultiBoundaryCorrectly(mB)); }
            return result;
        }

        /// <summary>
        /// This takes a multiBoundary and runs all single boundaries clockwise and their inner rings anticlockwise for purpose of checking for overlaps, unions and intersections.
        /// </summary>
        /// <param name="multiBoundary"></param>
        /// <returns></returns>
        public static MultiBoundary OrientMultiBoundaryCorrectly(MultiBoundary multiBoundary)
        {
            // Changes are made on a clone so that reversing in place does not alter the caller's
            // rings.
            MultiBoundary result = MultiBoundaryHelpers.CloneMultiBoundary(multiBoundary);
            //This is so that we reverse the list of points so we run clockwise, or we don't reverse the list of points so we are running clockwise.
            if (result.Boundaries != null)
            {
                foreach (SingleBoundary sB in result.Boundaries)
                {
                    // Outer rings are made clockwise and holes anticlockwise, so every ring's
                    // orientation matches what the overlap, union and intersection checks expect.
                    if (!PolygonMath.WindingIsClockwise(sB.Boundary)) { sB.Boundary.Reverse(); }
                    //The inner rings are wound the opposite way to the boundary - we assume that the inners don't intersect.
                    if (sB.InnerRings != null && sB.InnerRings.Count > 0)
                    {
                        foreach (List<Point> innerRing in sB.InnerRings)
                        {
                            if (PolygonMath.WindingIsClockwise(innerRing)) { innerRing.Reverse(); }
                        }
                    }
                }
            }
            return result;
        }


        public static List<MultiBoundary> RemoveInnerRingsSmallerThan(List<MultiBoundary> multiBoundaries, double maximumArea)
        {
            List<MultiBoundary> results = CloneMultiBoundaries(multiBoundaries);
            for (int i = 0; i < results.Count; i++)
            {
                // The per-multiboundary version changes its argument in place, so it is run on
                // clones to leave the input untouched.
                results[i] = RemoveInnerRingsSmallerThan(results[i], maximumArea);
            }
            return results;
        }

        public static MultiBoundary RemoveInnerRingsSmallerThan(MultiBoundary multiBoundary, double maximumArea)
        {
            if (multiBoundary != null && multiBoundary.Boundaries != null)
            {
                for (int i = 0; i < multiBoundary.Boundaries.Count; i++)
                {
                    if (multiBoundary.Boundaries[i] != null && multiBoundary.Boundaries[i].InnerRings != null && multiBoundary.Boundaries[i].InnerRings.Count > 0)
                    {
                        List<List<Point>> newInnerRings = new List<List<Point>>();
                        for (int j = 0; j < multiBoundary.Boundaries[i].InnerRings.Count; j++)
                        {
                            // Holes with area equal to or above the given value are kept; only
                            // smaller ones are removed. This assumes PolygonArea returns a
                            // non-negative area for these rings.
                            if (PolygonMath.PolygonArea(multiBoundary.Boundaries[i].InnerRings[j]) >= maximumArea) { newInnerRings.Add(multiBoundary.Boundaries[i].InnerRings[j]); }
                        }
                        // The region's hole list is replaced with a new list; the kept rings
                        // themselves are shared with the old list.
                        multiBoundary.Boundaries[i].InnerRings = newInnerRings;
                    }
                }
            }
            return multiBoundary;
        }


        /// <summary>
        /// This takes the multiboundaries and extracts a list of the boundaries in lat/lon form as a list of boundaries and list of rings and returns them
        /// as three deep nested lists with boundary name and ring name as part of a tuple for each ring.
        /// </summary>
        /// <param name="multiBoundaries"></param>
        /// <returns></returns>
        public static List<Tuple<string, List<Tuple<string, List<List<Point>>>>>> CreateListOfLatLonRingsFromMultiBoundaries(List<MultiBoundary> multiBoundaries)
        {
            List<Tuple<string, List<Tuple<string, List<List<Point>>>>>> result
                = new List<Tuple<string, List<Tuple<string, List<List<Point>>>>>>(multiBoundaries.Count);
            foreach (MultiBoundary mBdy in multiBoundaries)
            {
                if (mBdy != null && mBdy.Boundaries != null)
                {
                    Tuple<string, List<Tuple<string, List<List<Point>>>>> togo = CreateListOfLatLonRingsFromMultiBoundary(mBdy);
                    result.Add(togo);
                }
            }
            return result;
        }

        /// <summary>
        /// This extracts a single mulitBoundary into its constituent lat/lon rings and boundary and returns it as a tuple with title/name.
        /// </summary>
        /// <param name="multiBoundary"></param>
        /// <returns></returns>
        public static Tuple<string, List<Tuple<string, List<List<Point>>>>> CreateListOfLatLonRingsFromMultiBoundary(MultiBoundary multiBoundary)
        {
            Tuple<string, List<Tuple<string, List<List<Point>>>>> result
                = new Tuple<string, List<Tuple<string, List<List<Point>>>>>(multiBoundary.BoundaryName, new List<Tuple<string, List<List<Point>>>>());
            if (multiBoundary != null && multiBoundary.Boundaries != null)
            {
                List<Tuple<string, List<List<Point>>>> boundaryListsAsRings = new List<Tuple<string, List<List<Point>>>>();
                foreach (SingleBoundary sB in multiBoundary.Boundaries)
                {
                    Tuple<string, List<List<Point>>> toAdd = SingleBoundaryHelpers.CreateListOfLatLonRingsFromSingleBoundary(sB);
                    boundaryListsAsRings.Add(toAdd);
                }
                // The result is rebuilt with the filled list because a Tuple's items cannot be
                // changed after it is made.
                result = new Tuple<string, List<Tuple<string, List<List<Point>>>>>(multiBoundary.BoundaryName, boundaryListsAsRings);
            }
            return result;
        }


        /// <summary>
        /// This takes a ring (List of List of Point) and creates a multiBoundary from that by assigning a single boundary is created from the
        /// boundaryAndInners.
        /// </summary>
        /// <param name="ringList"></param>
        /// <returns></returns>
        public static MultiBoundary RingListToMultiBoundary(List<List<Point>> ringList, string boundaryName = "Un-named boundary")
        {
            return new MultiBoundary()
            {
                BoundaryName = boundaryName,
                Boundaries = new List<SingleBoundary>() { SingleBoundaryHelpers.RingListToSingleBoundary(ringList, "Un-named region") }
            };
        }

        /// <summary>
        /// This takes a list of lists of Points representing boundaries either as headlands and tramlines or boundaries and inner rings, and
        /// creates a list of multiboundaries from them. NOTE The largest perimeter boundary is used when multiple perimeter boundaries intersect!
        /// </summary>
        /// <param name="boundariesList"></param>
        /// <returns></returns>
        public static Tuple<string, List<MultiBoundary>> CreateBoundariesFromRings(List<List<Point>> boundariesList)
        {
            string result = "";
            List<MultiBoundary> results = new List<MultiBoundary>();
            // Identical rings are dropped first so that a copy is not grouped as an inside of its
            // twin.
            boundariesList = RingHelpers.RemoveIdenticalRings(boundariesList);
            if (boundariesList != null && boundariesList.Count > 0)
            {
                //Clone the list and lists of points to make sure we don't destroy the original:
                List<List<Point>> newBoundariesList = new List<List<Point>>(boundariesList.Count);
                foreach (List<Point> oldList in boundariesList)
                { 
                    if (oldList.Count > 0) 
                    { 
                        List<Point> newList = new List<Point>(oldList); 
                        newBoundariesList.Add(newList);
                    }
                }

                // With a single ring there is nothing to nest, so it goes straight to one
                // multiboundary; with two or more the rings are grouped by containment.
                if (newBoundariesList.Count > 1)
                {
                    //If we have some boundaries that intersect inside others we have to deal with that eventuality.
                    List<List<List<Point>>> nestedBoundariesLists = new List<List<List<Point>>>();
                    
                    //the indexer var also needs to be an AG list because we remove items from that list as we iterate!!
                    List<List<Point>> unIndexedBoundaries = newBoundariesList.OrderByDescending(b => PolygonMath.PolygonArea(b)).ToList();
                    
                    //Removal of these inside the boundary just needs me to save the count as a separate variable.
                    int unIndexedBoundariesCount = unIndexedBoundaries.Count;
                    // The outer loop reads the live Count because rings claimed as insides are
                    // removed ahead of i, so later outer passes only start groups from rings that
                    // no larger ring has taken.
                    for (int i = 0; i < unIndexedBoundaries.Count; i++)
                    {
                        // Each surviving ring opens a new group with itself first, so the first
                        // ring in every group is the one RingListToMultiBoundary receives as the
                        // outer boundary.
                        nestedBoundariesLists.Add(new List<List<Point>> { unIndexedBoundaries[i] });
                        // The inner bound is kept in a separate counter that is lowered on every
                        // removal, and j is stepped back, so the ring that slides into slot j is
                        // still tested. For example with rings A, B, C, D where B and C lie inside
                        // A, B is removed, C moves to index 1 and is tested on the next pass of j.
                        for (int j = i + 1; j < unIndexedBoundariesCount; j++)
                        {
                            // Only rings whose every point lies inside the current ring are
                            // grouped with it; a ring that merely crosses it starts its own group
                            // on a later outer pass.
                            if (RingHelpers.RingContainsAllPoints(unIndexedBoundaries[i], unIndexedBoundaries[j]))
                            {
                                nestedBoundariesLists[nestedBoundariesLists.Count - 1].Add(unIndexedBoundaries[j]);
                                unIndexedBoundaries.RemoveAt(j);
                                j--;
                                unIndexedBoundariesCount--;
                            }
                        }
                    }

                    foreach (List<List<Point>> boundariesList_listsOfAreasAndInners in nestedBoundariesLists)
                    {
                        MultiBoundary mBoundary = MultiBoundaryHelpers.RingListToMultiBoundary(boundariesList_listsOfAreasAndInners, "Un-named boundary");
                        results.Add(mBoundary);
                    }
                }
                else
                {
                    MultiBoundary mBoundary = MultiBoundaryHelpers.RingListToMultiBoundary(newBoundariesList, "Un-named boundary");
                    results.Add(mBoundary);
                }
            }
            else
            {
                // The string half of the returned tuple stays empty on success and carries this
                // message only when no rings were given.
                result = "Wha...? There are no boundaries available for some odd reason...";
            }
            return new Tuple<string, List<MultiBoundary>>(result, results);
        }


        public static List<List<List<Point>>> MultiBoundaryToRingList(MultiBoundary multiBoundary)
        {
            List<List<List<Point>>> results = new List<List<List<Point>>>();
            // A multiboundary with no regions gives an empty list, not null.
            if (multiBoundary.Boundaries != null && multiBoundary.Boundaries.Count > 0)
            {
                foreach (SingleBoundary sB in multiBoundary.Boundaries)
                {
                    results.Add(SingleBoundaryHelpers.SingleBoundaryToRingList(sB));
                }
            }
            return results;
        }
    }
}
