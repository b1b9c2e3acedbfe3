/*
 * Models a polygon as an open outer ring of 2D points, with optional inner rings and data for id,
 * name, value, UTM zone and attributes. Points enter through AddPoint, which widens the stored
 * bounds and clears a cached signed area. The array-based constructors then drop repeated edges
 * and the closing point, and force the outer ring clockwise. Area, winding and perimeter all come
 * from the shoelace sum in SignedPolygonArea, which is cached until the coordinates, inner rings
 * or winding change.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Linq;
using System.Windows;
using CommonLib.HelperCode;

namespace Shapes2DHelper
{
    public class Polygon
    {
        public Polygon()
        {

        }

        public Polygon(IEnumerable<Point> polyPoints)
        {
            PolygonExt(polyPoints.ToArray());
        }

        public Polygon(List<Point> polyPoints)
        {
            PolygonExt(polyPoints.ToArray());
        }

        public Polygon(Point[] polyPoints)
        {
            PolygonExt(polyPoints);
        }

        /// <summary>
        /// Order matters: points are appended first so the bounds grow, then cleanPolygon removes
        /// repeats, and only then is the winding set, because the setter reads the signed area of
        /// the cleaned list. Setting clockwise reverses the list whenever its signed area is zero
        /// or positive.
        /// </summary>
        public void PolygonExt(Point[] polyPoints)
        {
            foreach (var Node in polyPoints)
            {
                AddPoint(Node);
            }
            cleanPolygon();
            WindingDirCW = true; //default
        }

        public int Id { get; set; } = -1;

        public string Name { get; set; } = string.Empty;

        public double Value { get; set; } = double.NaN;

        public List<Polygon> InnerRings { get; set; } = new List<Polygon>();

        private List<Point> _polyCoords = new List<Point>();

        public int UtmZone { get; set; } = -1;

        public string UtmNs { get; set; } = string.Empty;

        /// <summary>
        /// Keeps the first point, then appends each later point unless it is already present and
        /// the point just before its first occurrence equals the input's previous point, so an edge
        /// that repeats a kept edge is dropped. A final point equal to the first is then removed,
        /// leaving the ring open. Example: A,B,A,B gives A,B,A, since the second B follows A as the
        /// first did, then A,B once the closing A goes.
        /// </summary>
        private void cleanPolygon()
        {
            List<Point> newCoords = new List<Point>() { PolyCoords[0] };

            // this check should not be necessary, but is performed as a precaution
            for (int i = 1; i < PolyCoords.Count; i++)
            {
                if (!newCoords.Contains(PolyCoords[i]) ||
                    newCoords.IndexOf(PolyCoords[i]) == 0 ||
                    newCoords[newCoords.IndexOf(PolyCoords[i]) - 1] != PolyCoords[i - 1])
                {
                    newCoords.Add(PolyCoords[i]);
                }
            }

            if (newCoords[newCoords.Count - 1] == newCoords[0])
            {
                newCoords.RemoveAt(newCoords.Count - 1);
            }

            PolyCoords = newCoords;
        }

        public void AddPoint(Point point)
        {
            // The first point sets all four bounds and later points only widen them; else-if is
            // enough because a value below the minimum cannot also exceed the maximum.
            if (this._polyCoords == null || _polyCoords.Count == 0)
            {
                XMin = point.X;
                XMax = point.X;
                YMin = point.Y;
                YMax = point.Y;
            }
            else
            {
                if (point.X < XMin)
                {
                    XMin = point.X;
                }
                else if (point.X > XMax)
                {
                    XMax = point.X;
                }
                if (point.Y < YMin)
                {
                    YMin = point.Y;
                }
                else if (point.Y > YMax)
                {
                    YMax = point.Y;
                }
            }
            this.PolyCoords.Add(point);
            this.__signedArea = null;   //reset area
        }

        /// <summary>
        /// Adds inner ring point and sets winding direction to counterclockwise
        /// </summary>
        public void AddInnerRing(Polygon innerRingPoly)
        {
            // Setting false reverses the inner ring when its signed area is negative, so inner
            // rings run opposite to the clockwise outer ring that PolygonExt sets.
            innerRingPoly.WindingDirCW = false;
            this.InnerRings.Add(innerRingPoly);
            this.__signedArea = null;   //reset area
        }

        #region Boundary
        public double XMin { get; set; }
        public double YMin { get; set; }
        public double XMax { get; set; }
        public double YMax { get; set; }

        /// <summary>
        /// Bounding box of the polygon
        /// </summary>
        public Rect BoundingBox
        {
            get
            {
                // Reads the bounds kept by AddPoint; assigning PolyCoords directly does not update
                // them.
                return new Rect(new Point(this.XMin, this.YMin), new Point(this.XMax, this.YMax));
            }
        }
        #endregion

        /// <summary>
        /// Node list for the polygon. The sequence of the points define the outer boundary of the polygon
        /// </summary>
        public List<Point> PolyCoords
        {
            get
            {
                // Returns the live list, so edits made through it leave the cached area as it was;
                // only this setter, AddPoint, AddInnerRing and a winding change clear it.
                return this._polyCoords;
            }
            set
            {
                this.__signedArea = null;   //reset area
                this._polyCoords = value;
            }
        }

        public double GrossArea
        {
            get
            {
                if (PolyCoords.Count < 3) return 0;
                return Math.Abs(this._signedArea);
            }
        }

        public double NetArea
        {
            get
            {
                if (PolyCoords.Count < 3) return 0;
                if (InnerRings.Count == 0) return Math.Abs(this._signedArea);
                double innerRingsArea = 0;
                foreach (var ring in InnerRings)
                {
                    innerRingsArea += ring.GrossArea;
                }
                // Example: a 10 by 10 outer ring with one 2 by 2 inner ring gives 100 - 4 = 96.
                return Math.Abs(this._signedArea) - innerRingsArea;
            }
        }

        /// <summary>
        /// Null means the signed area must be recomputed; _signedArea fills it on first read.
        /// </summary>
        double? __signedArea = null;
        private double _signedArea
        {
            get
            {
                if (this.__signedArea == null)
                {
                    this.__signedArea = SignedPolygonArea();
                }
                return this.__signedArea.Value;
            }
        }

        public double TotalNodes
        {
            get
            {
                // Counts points as stored, so a ring that repeats its first point at the end
                // counts it twice.
                int totalNodes = PolyCoords.Count;
                if (InnerRings.Count > 0)
                {
                    foreach (var ring in InnerRings)
                    {
                        totalNodes += ring.PolyCoords.Count;
                    }
                }
                return totalNodes;
            }
        }

        public double TotalPerimeter
        {
            get
            {
                // Works on a copy and appends the first point only when the ring is open, so
                // LengthOfPolyline includes the closing edge without changing PolyCoords.
                List<Point> coordList = new List<Point>(PolyCoords);
                if (coordList[0] != coordList[coordList.Count - 1])
                {
                    coordList.Add(coordList[0]);
                }
                var totalPer = PolyLineUtils.LengthOfPolyline(coordList);

                if (InnerRings.Count > 0)
                {
                    foreach (var ring in InnerRings)
                    {
                        coordList = new List<Point>(ring.PolyCoords);
                        if (coordList[0] != coordList[coordList.Count - 1])
                        {
                            coordList.Add(coordList[0]);
                        }
                        totalPer += PolyLineUtils.LengthOfPolyline(coordList);
                    }
                }
                return totalPer;
            }
        }

        /// <summary>
        /// The winding direction is Clockwise or Counter Clockwise.  
        /// The winding direction is characterized by the sign of the "signed area".
        /// A negative area is clockwise.
        /// </summary>
        public bool WindingDirCW
        {
            get
            {
                //clockwise is when the polygon area is negative.
                return _signedArea < 0 ? true : false;
            }
            set
            {
                // The list is reversed only when the winding differs; reversing flips the sign of
                // the signed area, so the cache has to be cleared.
                if (WindingDirCW != value)
                {
                    this.PolyCoords.Reverse();
                    this.__signedArea = null;   //reset area
                }
            }
        }

        /// <summary>
        /// Total polygon area that cannot be negative.  
        /// This would be like cutting out the polygon and weighting it
        /// with a scale.
        /// </summary>
        public double PolygonArea()
        {
            return Math.Abs(SignedPolygonArea());
        }

        public double SignedPolygonArea()
        {
            double area = 0;
            int j = 0;
            // Shoelace sum over each edge, with j wrapping to 0 on the last point so an open ring
            // still gets its closing edge; on a closed ring that extra term is zero. Example:
            // (0,0),(1,0),(1,1),(0,1) gives terms 0, 1, 1, 0, so the area is 2 / 2 = 1, positive,
            // and WindingDirCW reports false.
            for (int i = 0; i < PolyCoords.Count; i++)
            {
                if (i == PolyCoords.Count - 1)
                {
                    j = 0;
                }
                else
                {
                    j = i + 1;
                }
                area +=
                   (PolyCoords[i].X * PolyCoords[j].Y) -
                   (PolyCoords[j].X * PolyCoords[i].Y);
            }
            return area / 2;
        }

        /// <summary>
        /// Name and value pairs read by PolygonHelpers; left null unless assigned.
        /// </summary>
        public List<Tuple<string, string>> Attributes { get; set; }

    }
}
