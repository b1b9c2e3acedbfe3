using CommonLib.HelperCode;
using Shapes2DHelper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using VectorStructures.Boundaries;

namespace VectorStructures.Helpers
{
    public class SingleBoundaryHelpers
    {

        ////////////////////////////////////////////////////////////////////////////
        //performs toupling, setting utm zone and ns to match current boundary's bounds
        //if the utm zone is different, then this changes the values up convert and set them
        public static SingleBoundary SetUtm(SingleBoundary singleBoundary, int utmZone, string utmNs)
        {
            // A null boundary is returned unchanged and the zone is not set.
            if (singleBoundary != null)
            {
                // Zone 0 or below means the points have no known zone yet, so they are only
                // labelled with the new zone, not converted.
                if (singleBoundary.UtmZone > 0)
                {
                    // Points go back to lat/lon with the old zone and hemisphere first; this must
                    // happen before the zone fields are overwritten below.
                    var lLBoundPair = CreateListOfLatLonRingsFromSingleBoundary(singleBoundary);
                    var lLBoundList = lLBoundPair.Item2;
                    //list of rings of the boundaries
                    var newBoundList = new List<List<Point>>();
                    //get the new values
                    foreach (var ring in lLBoundList)
                    {
                        // The hemisphere string is not passed here, so the converted points depend
                        // only on the new zone number.
                        newBoundList.Add(CoordsConvert.ConvertArrayLlToUtm(ring, utmZone));
                    }

                    //create our new boundary
                    singleBoundary = RingListToSingleBoundary(newBoundList, lLBoundPair.Item1);

                }
                // Reached also when no conversion ran, so a boundary with zone 0 just takes on the
                // given zone and hemisphere.
                singleBoundary.UtmZone = utmZone;
                singleBoundary.UtmNs = utmNs;
            }

            return singleBoundary;
        }

        //create clone of boundary

        ////////////////////////////////////////////////////////////////////////////
        public static SingleBoundary CloneSingleBoundary(SingleBoundary singleBoundary)
        {
            // UtmZone and UtmNs are copied here because the later ring conversions read them from
            // this copy.
            var newBoundary = new SingleBoundary()
            {
                BoundaryName = singleBoundary.BoundaryName,
                UtmZone = singleBoundary.UtmZone,
                UtmNs = singleBoundary.UtmNs,
                Tag = singleBoundary.Tag,
            }; ;

            // An empty or missing outer ring makes the clone null even though the name and zone
            // were already copied; callers must check for null.
            if (singleBoundary.Boundary == null || singleBoundary.Boundary.Count == 0)
            {
                return null;
            }

            //main boundary
            newBoundary.Boundary = new List<Point>(singleBoundary.Boundary.Count);

            for (var i = 0; i < singleBoundary.Boundary.Count; i++)
            {
                var p = singleBoundary.Boundary[i];
                // Points are copied one by one so that later in-place ring edits never touch the
                // source boundary.
                newBoundary.Boundary.Add(new Point(p.X, p.Y));
            }

            //inner rings if there are any
            if (singleBoundary.InnerRings != null && singleBoundary.InnerRings.Count > 0)
            {
                newBoundary.InnerRings = new List<List<Point>>();
                foreach (var ring in singleBoundary.InnerRings)
                {
                    var newRing = new List<Point>(ring.Count);
                    foreach (var p in ring)
                    {
                        newRing.Add(new Point(p.X, p.Y));
                    }
                    newBoundary.InnerRings.Add(newRing);
                }
            }
            return newBoundary;
        }

        //combine ring list, which is already utm rings
        public static SingleBoundary RingListToSingleBoundary(List<List<Point>> ringList, string boundaryName = "Un-named region")
        {

            var boundary = new SingleBoundary()
            {
                BoundaryName = boundaryName,
            };

            boundary.InnerRings = new List<List<Point>>();
            //set bounds
            for (int i = 0; i < ringList.Count; i++)
            {
                //first one is always the our main boundary
                if (i == 0)
                {
                    //the first is the main boundary, which must be ccw
                    //reverse if clockwise
                    if (!PolygonMath.WindingIsClockwise(ringList[i]))
                    {
                        // Reverse works in place, so the caller's list is flipped as well and is
                        // then shared with the new boundary, not copied.
                        ringList[i].Reverse();
                    }
                    boundary.Boundary = ringList[i];

                }
                else //any other ones must be clockwise
                {
                    //inner rings must be CW
                    if (PolygonMath.WindingIsClockwise(ringList[i]))
                    {
                        // Inner rings are flipped to the opposite winding from the outer ring,
                        // which lets area and hole tests tell them apart.
                        ringList[i].Reverse();
                    }
                    boundary.InnerRings.Add(ringList[i]);
                }
            }

            // UtmZone and UtmNs are left at their defaults here; callers that need them must set
            // them afterwards.
            return boundary;
        }

        //convert passed in single boundary to list of latlon rings
        public static Tuple<string, List<List<Point>>> CreateListOfLatLonRingsFromSingleBoundary(SingleBoundary singleBoundary)
        {
            //add outer boundary
            var outerBoundLL = CoordsConvert.ConvertUtmToLl(singleBoundary.Boundary.ToArray().Select(p => new Point(p.X, p.Y)), singleBoundary.UtmZone + singleBoundary.UtmNs);

            // The outer ring is always first in the list; RingListToSingleBoundary relies on index
            // 0 being the outer ring.
            var ringList = new List<List<Point>>()
            {
                new List<Point>(outerBoundLL)
            };

            //only if there are inner boundaries
            if (singleBoundary.InnerRings != null)
            {
                foreach (var innerRing in singleBoundary.InnerRings)
                {
                    var innerBoundLL = CoordsConvert.ConvertUtmToLl(innerRing.Select(p => new Point(p.X, p.Y)), singleBoundary.UtmZone + singleBoundary.UtmNs);
                    ringList.Add(new List<Point>(innerBoundLL));
                }
            }
            // The name travels with the rings so the boundary can be rebuilt with the same name
            // after re-projection.
            return Tuple.Create(singleBoundary.BoundaryName, ringList);
        }

        //split single boundary into ring list, outer boundary first
        public static List<List<Point>> SingleBoundaryToRingList(SingleBoundary singleBoundary)
        {
            // The returned lists are the boundary's own lists, not copies, so editing them changes
            // the boundary.
            var boundaryList = new List<List<Point>>
            {
                //add outer boundary
                singleBoundary.Boundary
            };

            //only if there are inner boundaries
            if (singleBoundary.InnerRings != null && singleBoundary.InnerRings.Count > 0)
            {
                foreach (var innerRing in singleBoundary.InnerRings)
                {
                    boundaryList.Add(innerRing);
                }
            }
            return boundaryList;
        }


        //remove duplicates
        public static SingleBoundary RemoveConsecutiveDuplicatesFromSingleBoundary(SingleBoundary singleBoundary)
        {
            // Working on a clone keeps the caller's boundary unchanged, because the ring helpers
            // remove points in place.
            var boundary = CloneSingleBoundary(singleBoundary);
            if (boundary != null && boundary.Boundary != null && boundary.Boundary.Count > 0)
            {
                //main boundary
                var newBound = RingHelpers.RemoveDuplicatesFromRing(boundary.Boundary);

                //enough points to still be an area
                if (newBound.Count > 3)
                {
                    // More than 3 points are needed: a closed triangle repeats its first point, so
                    // 4 entries is the least that still has area.
                    boundary.Boundary = newBound;

                    //inner rings if there are any
                    if (boundary.InnerRings != null && boundary.InnerRings.Count > 0)
                    {
                        // c and i are both decremented on removal so the next ring, which shifts
                        // into slot i, is not skipped.
                        var c = boundary.InnerRings.Count;

                        for (var i = 0; i < c; i++)
                        {
                            //remove dups from inner ring ring
                            var newRing = RingHelpers.RemoveDuplicatesFromRing(boundary.InnerRings[i]);

                            //enough points to still be an area
                            if (newRing.Count > 3)
                            {
                                boundary.InnerRings[i] = newRing;
                            }
                            else//remove ring because there isn't enough points to still be valid
                            {
                                boundary.InnerRings.RemoveAt(i);
                                i--;
                                c--;
                            }

                        }
                    }
                }
                else//null boundary because there isn't eneough points now to be valid
                {
                    // When the outer ring becomes too small, the whole boundary is dropped along
                    // with its holes.
                    boundary = null;
                }
            }
            return boundary;
        }

        /// <summary>
        /// Like the duplicate removal above, but also drops points closer than distance to the
        /// point kept before them; a null result means nothing valid is left.
        /// </summary>
        public static SingleBoundary DistanceThresholdSingleBoundary(SingleBoundary singleBoundary, double distance)
        {

            // The clone shields the input, because DistanceThresholdRing removes points in place.
            var boundary = CloneSingleBoundary(singleBoundary);
            if (boundary != null && boundary.Boundary != null && boundary.Boundary.Count > 0)
            {
                //main boundary
                var newBound = RingHelpers.DistanceThresholdRing(boundary.Boundary, distance);
                //enough points to still be an area
                if (newBound.Count > 3)
                {
                    boundary.Boundary = newBound;

                    //inner rings if there are any
                    if (boundary.InnerRings != null && boundary.InnerRings.Count > 0)
                    {
                        // Inner rings that shrink to 3 points or fewer are removed; the outer
                        // ring's result decides whether anything is kept at all.
                        var c = boundary.InnerRings.Count;
                        for (var i = 0; i < c; i++)
                        {
                            //remove dups from inner ring ring
                            var newRing = RingHelpers.DistanceThresholdRing(boundary.InnerRings[i], distance);
                            //enough points to still be an area
                            if (newRing.Count > 3)
                            {
                                boundary.InnerRings[i] = newRing;
                            }
                            else//remove ring because there isn't enough points to still be valid
                            {
                                boundary.InnerRings.RemoveAt(i);
                                i--;
                                c--;
                            }
                        }
                    }
                }
                else//null boundary because there isn't eneough points now to be valid
                {
                    boundary = null;
                }
            }
            return boundary;
        }

        ////////////////////////////////////////////////////////////////////////////
        //Scale singleBoundary's values by scaleFactor and return new boundary.
        public static SingleBoundary ScaleBoundaryValues(SingleBoundary singleBoundary, double scaleFactor)
        {
            // Only the name is carried over; zone, hemisphere and Tag are left at their defaults
            // because scaled values are no longer UTM metres.
            SingleBoundary newBoundary = new SingleBoundary()
            {
                BoundaryName = singleBoundary.BoundaryName
            };

            if (singleBoundary.Boundary != null && singleBoundary.Boundary.Count >= 0)
            {
                // Both axes use the same factor, e.g. a point (100, 50) with factor 0.5 becomes
                // (50, 25).
                newBoundary.Boundary = singleBoundary.Boundary.Select(p => new Point(p.X * scaleFactor, p.Y * scaleFactor)).ToList();

                // InnerRings is always an empty list here, never null, even when the source has no
                // holes.
                newBoundary.InnerRings = new List<List<Point>>();

                //Scale inner boundaries
                if (singleBoundary.InnerRings != null && singleBoundary.InnerRings.Count >= 0)
                {
                    foreach (List<Point> innerRing in singleBoundary.InnerRings)
                    {
                        if (innerRing != null && innerRing.Count >= 0)
                        {

                            newBoundary.InnerRings.Add(innerRing.Select(p => new Point(p.X * scaleFactor, p.Y * scaleFactor)).ToList());

                        }
                    }
                }
            }

            return newBoundary;

        }

        /// <summary>
        /// index counts single boundaries across all multi-boundaries in order, e.g. with 2 and 3
        /// boundaries index 3 is the second of the second group; null is returned past the end.
        /// </summary>
        public static SingleBoundary GetSingleBoundaryByIndex(List<MultiBoundary> multiBoundaries, int index)
        {
            int i = 0;
            foreach (var multiboundary in multiBoundaries)
            {
                if (multiboundary != null && multiboundary.Boundaries != null)
                {
                    foreach (var singleBoundary in multiboundary.Boundaries)
                    {
                        if (index == i)
                        {
                            return singleBoundary;
                        }
                        i++;
                    }
                }
            }

            return null;
        }

    }
}
