/*
 * Turns a raster's zones into polygons. ZoneClump groups connected cells into clumps, and each
 * clump's cells become directional edges and an outer ring, built in parallel. Each ring becomes a
 * polygon carrying the clump's value. Polygons are then sorted by net area, each one is added as a
 * hole to the smallest larger polygon that contains its first pixel centre, and polygons whose
 * value equals the null value are dropped.
 */
using CommonLib;
using CommonLib.HelperCode;
using Shapes2DHelper;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;

namespace MapLib
{
    using System.Diagnostics;
    using CommonLib.HelperCode;

    /// <summary>
    /// Vectorizes a zone into a polygon
    /// </summary>
    public static class ZoneVectorizer
    {
        public static List<Polygon> Vectorize<T>(T rasterStore) where T : RasterStore, new()
        {
            var stopwatch = Stopwatch.StartNew();
            var zoneGrid = rasterStore.GetGrid();
            var cellWidth = rasterStore.Envelope.Width / rasterStore.ColumnCount;
            var cellHeight = rasterStore.Envelope.Height / rasterStore.RowCount;
            double nullValue = rasterStore.NullValue;
            int columnCount = rasterStore.ColumnCount;
            int rowCount = rasterStore.RowCount;
            Dictionary<uint, List<ClumpSegment>> clumps;
            uint[,] labelGrid;
            // Only the clump segments are used; the label grid is dropped.
            clumps = ZoneClump.FindZonesByScanMethod(zoneGrid, out labelGrid);
            labelGrid = null;
            var clumpValues = ZoneClump.GetClumpValues(zoneGrid, clumps);

            var DirectionalEdgeMembers = new ConcurrentDictionary<uint, List<DirectionalEdge>>();
            var OuterRingMembers = new ConcurrentDictionary<uint, List<Point>>();

            var tmpPolygons = new List<Polygon>();

            int zoneCount = 0;
            // Clumps are processed in parallel, and results go into concurrent dictionaries keyed
            // by clump id, so their enumeration order is unspecified.
            Parallel.ForEach(clumps, item =>
            {
                List<ClumpSegment> segments = item.Value;
                // Each segment covers consecutive grid indices from StartIndex; this set collects
                // the clump's cells.
                var owner = new HashSet<Point<int>>();
                foreach (var seg in segments)
                {
                    for (uint i = 0; i < seg.Length; i++)
                    {
                        uint clumpIndex = seg.StartIndex + i;
                        var point = GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(columnCount, rowCount, clumpIndex);
                        owner.Add(point);
                    }
                }
                var dirEdges = ZoneVectorizeHelpers.VectorizeZone(owner, columnCount, rowCount);
                DirectionalEdgeMembers.TryAdd(item.Key, dirEdges);
                OuterRingMembers.TryAdd(item.Key, ZoneVectorizeHelpers.GetRingFromDirectionalEdges(dirEdges));
                zoneCount++;
            });

            var polygonList = new List<Polygon>();
            //Create polygon, rearrange them in ascending order based on net areas, and verify which ones are inner polygons
            int[][] ary = new int[OuterRingMembers.Count][];
            int it = 0;
            foreach (var polyitem in OuterRingMembers)
            {
                Polygon p = new Polygon(polyitem.Value) { Id = Convert.ToInt32(polyitem.Key), Value = clumpValues[polyitem.Key] };
                polygonList.Add(p);
                // The sort key is the net area converted to int, and the first entry points back
                // into polygonList.
                ary[it] = new int[] { it, Convert.ToInt32(p.NetArea) };
                it++;
            }

            //arrange the polygons ascending
            Array.Sort(ary, (x, y) => x[1].CompareTo(y[1]));
            for (int i = 0; i < ary.Length; i++)
            {
                tmpPolygons.Add(polygonList[ary[i][0]]);
            }

            // Polygons are scanned smallest first, so a zone's ring goes into the smallest
            // containing polygon with a larger net area: a zone of gross area 12 inside polygons
            // of net area 40 and 500 becomes a hole of the 40 one.
            for (int i = 0; i < tmpPolygons.Count; i++)
            {
                for (int j = 0; j < tmpPolygons.Count; j++)
                {
                    if (tmpPolygons[j].NetArea > tmpPolygons[i].GrossArea)
                    {
                        // The first directional edge's pixel centre serves as a point inside zone
                        // i.
                        var p = DirectionalEdgeMembers[(uint)tmpPolygons[i].Id][0].PixelCenter;

                        if (PolygonMath.PointInPolygon(tmpPolygons[j], new Point(p.X, p.Y)))
                        {
                            // The hole is a new polygon built from zone i's outline; zone i stays
                            // in the list as its own polygon.
                            tmpPolygons[j].AddInnerRing(new Polygon(tmpPolygons[i].PolyCoords));
                            break;
                        }
                    }
                }
            }

            var indexList = new List<int>();
            //remove polygons with null values

            for (int i = 0; i < tmpPolygons.Count; i++)
            {
                // Null-valued zones leave the result, but rings they already gave other polygons
                // as holes stay.
                if (tmpPolygons[i].Value.CompareTo(nullValue) == 0)
                {
                    indexList.Add(i);
                    clumps.Remove((uint)tmpPolygons[i].Id);

                }
            }

            // Removing from the back keeps the remaining stored indices valid.
            for (int i = indexList.Count - 1; i >= 0; i--)
            {
                tmpPolygons.RemoveAt(indexList[i]);
            }
            stopwatch.Stop();

            return tmpPolygons;
        }


    }
}
