/*
 * Extension methods over collections of regions: one merges every region's output raster over a
 * target envelope, and one returns each region's source-raster outline, excluding points that lie
 * on the edge of a given raster, split into separate polylines at large gaps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CommonLib.HelperCode;

namespace MapLib
{
    public static class PolyRegionExtensions
    {
        public static RasterStoreFast Merge(this IEnumerable<PolyRegion> regions, Rect targetEnvelope)
        {
            // A null or empty collection returns null without calling MergeRasters.
            if (regions == null || !regions.Any())
            {
                return null;
            }

            // Regions with no output raster are left out of the merge.
            return RasterMorphs.MergeRasters(targetEnvelope,
                regions.Select(r => r.OutputRaster).Where(r => r != null));
        }

        public static IEnumerable<IEnumerable<Point>> GetInternalRegionBorders(this IEnumerable<PolyRegion> regions, RasterStoreFast raster)
        {
            foreach (var region in regions)
            {
                // All outline rings of a region are flattened into one point list. Points that map
                // onto the boundary of the given raster are dropped, leaving only borders shared
                // with other regions.
                var boundary = RasterMorphs.GetRasterOutsideLines(region.SourceRaster).SelectMany(b => b)
                    .Where(point => !RasterMorphs.IsOnBoundry(raster, RasterMorphs.UTM2GridPoint(raster, point))).ToList();
                if (boundary.Any())
                {
                    int start = 0;
                    //split up the regions by large gaps
                    for (int i = 1; i < boundary.Count; i++)
                    {
                        var lastPoint = boundary[i - 1];
                        // A jump longer than four cell heights between neighbouring points ends
                        // one polyline and starts the next. With a cell height of 1, a step of 5
                        // splits the list and a step of 3 does not.
                        if ((boundary[i] - lastPoint).Length > raster.CellHeight * 4) //there is a border between this point
                        {
                            yield return boundary.Slice(start, i).ToList();
                            start = i;
                        }
                    }
                    //ending point
                    if (start != boundary.Count)
                    {
                        // Yields the last run, from the most recent split to the end of the list.
                        yield return boundary.Slice(start).ToList();
                    }
                }
            }
        }
    }
}
