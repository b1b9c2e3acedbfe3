using System.Collections;
using System.Collections.Generic;
using CommonLib.HelperCode;
using MapLib;
using WinPoint = System.Windows.Point;
using WinRect = System.Windows.Rect;

namespace ControlRegionSelection
{
    /// <summary>
    /// Outlines of cell masks in map coordinates.
    /// </summary>
    public static class BitArrayVectorizer
    {
        /// <summary>
        /// Traces the outer ring of the set cells of a clump mask. The mask is width by height cells
        /// in row-major order, its first row at the top of bounds (map units, Y up).
        /// </summary>
        public static List<WinPoint> GetClumpOuterRing(WinRect bounds, double pixelSize, BitArray clumpBitArray, int width, int height)
        {
            var cells = new HashSet<Point<int>>();
            for (int i = 0; i < clumpBitArray.Length; i++)
            {
                if (clumpBitArray[i])
                {
                    cells.Add(new Point<int>(i % width, i / width));
                }
            }

            // The traced ring has cell centres at whole numbers and Y growing downward.
            var ring = ZoneVectorizeHelpers.GetRingFromDirectionalEdges(ZoneVectorizeHelpers.VectorizeZone(cells, width, height));
            var result = new List<WinPoint>(ring.Count);
            foreach (var p in ring)
            {
                result.Add(new WinPoint(bounds.X + (p.X + 0.5) * pixelSize, bounds.Y + bounds.Height - (p.Y + 0.5) * pixelSize));
            }
            return result;
        }
    }
}
