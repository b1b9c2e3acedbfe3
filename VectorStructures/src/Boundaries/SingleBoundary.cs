/*
 * Serializable boundary data: a MultiBoundary groups SingleBoundary polygons, each an outer ring
 * of points with optional inner rings and a UTM zone and hemisphere string. MultiBoundary builds a
 * convex hull from the points of every non-empty outer ring. It is valid only when it holds at
 * least one boundary and every one passes the SingleBoundary point check. Computed properties are
 * left out of the data contract, so they are worked out on each read.
 */
using CommonLib.HelperCode;
using System.Collections.Generic;
using System.Windows;
using System.Runtime.Serialization;

namespace VectorStructures.Boundaries
{
    [DataContract]
    public class MultiBoundary
    {
        [DataMember]
        public List<SingleBoundary> Boundaries { get; set; }

        //convex hull of the multi boundary
        [IgnoreDataMember]
        public List<Point> ConvexHull
        {
            get
            {
                // With no boundaries the result is null, not an empty hull. Only outer rings feed
                // the hull; inner rings are ignored.
                if (Boundaries == null || Boundaries.Count == 0)
                {
                    return null;
                }
                var pointList = new List<Point>();

                //submit each boundary
                foreach (var b in Boundaries)
                {
                    //make sure it ahs valid points
                    if (b.Boundary != null && b.Boundary.Count > 0)
                    {
                        //add all the boundary points to the list
                        pointList.AddRange(b.Boundary);
                    }
                }

                //create and return convex hull
                return MapLib.ConvexHull.GenerateConvexHull(pointList);
            }
        }

        [IgnoreDataMember]
        public bool ContainsValidBoundaries
        {
            get
            {
                if (Boundaries != null && Boundaries.Count > 0)
                {
                    foreach (var b in Boundaries)
                    {
                        // One invalid boundary makes the whole group invalid, and a null or empty
                        // list is invalid too.
                        if (!b.IsValid)
                        {
                            return false;
                        }
                    }
                    return true;
                }
                return false;
            }
        }

        [DataMember]
        public string BoundaryName { get; set; } = "";

        [DataMember]
        public int UtmZone { get; set; }

        [DataMember]
        public string UtmNs { get; set; }

        /// <summary>
        /// Without DataMember this Tag is not serialized, unlike SingleBoundary.Tag.
        /// </summary>
        public object Tag { get; set; }
    }

    [DataContract]
    public class SingleBoundary
    {
        [DataMember]
        public List<Point> Boundary { get; set; }

        [DataMember]
        public string BoundaryName { get; set; } = "";

        [DataMember]
        public List<List<Point>> InnerRings { get; set; }

        [DataMember]
        public int UtmZone { get; set; }

        [DataMember]
        public string UtmNs { get; set; }

        [IgnoreDataMember]
        public bool IsValid
        {
            get
            {
                // At least three points are needed to enclose an area, so a two-point ring is
                // invalid. Any NaN or infinite coordinate also fails, and inner rings are not
                // checked.
                if (Boundary != null && Boundary.Count > 2)
                {
                    foreach (var p in Boundary)
                    {
                        if (double.IsNaN(p.X) || double.IsInfinity(p.X) || double.IsNaN(p.Y) || double.IsInfinity(p.Y))
                        {
                            return false;
                        }
                    }
                    return true;
                }
                return false;
            }
        }

        [DataMember]
        public object Tag { get; set; }

    }

}
