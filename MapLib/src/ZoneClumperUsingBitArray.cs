using System.Collections;
using System.Collections.Generic;
using System.Windows;

namespace MapLib
{
    /// <summary>
    /// Labels the zones of a bit mask: connected cells with the same bit, set or clear, share a
    /// zone. Cells are row-major (index = row * columnCount + column).
    /// </summary>
    public static class ZoneClumperUsingBitArray
    {
        /// <summary>
        /// Returns the zone id of every cell; members maps each id to its cells. Cells touching
        /// only at a corner join when diagonalsConnect is set.
        /// </summary>
        public static int[] FindOriginalZonesByScanMethod(int columnCount, int rowCount, BitArray bits, out Dictionary<int, List<int>> members, bool diagonalsConnect)
        {
            return LabelZones(columnCount, rowCount, bits, 0, columnCount - 1, 0, rowCount - 1, diagonalsConnect, out members);
        }

        internal static int[] LabelZones(int columnCount, int rowCount, BitArray bits, int xMin, int xMax, int yMin, int yMax, bool diagonalsConnect, out Dictionary<int, List<int>> members)
        {
            var ids = new int[columnCount * rowCount];
            for (int i = 0; i < ids.Length; i++)
            {
                ids[i] = -1;
            }
            members = new Dictionary<int, List<int>>();
            var stack = new Stack<int>();
            int nextId = 0;
            for (int y = yMin; y <= yMax; y++)
            {
                for (int x = xMin; x <= xMax; x++)
                {
                    int start = y * columnCount + x;
                    if (ids[start] != -1)
                    {
                        continue;
                    }
                    bool value = bits[start];
                    var cells = new List<int>();
                    ids[start] = nextId;
                    stack.Push(start);
                    while (stack.Count > 0)
                    {
                        int cell = stack.Pop();
                        cells.Add(cell);
                        int cx = cell % columnCount;
                        int cy = cell / columnCount;
                        for (int dy = -1; dy <= 1; dy++)
                        {
                            for (int dx = -1; dx <= 1; dx++)
                            {
                                if ((dx == 0 && dy == 0) || (!diagonalsConnect && dx != 0 && dy != 0))
                                {
                                    continue;
                                }
                                int nx = cx + dx;
                                int ny = cy + dy;
                                if (nx < xMin || nx > xMax || ny < yMin || ny > yMax)
                                {
                                    continue;
                                }
                                int neighbour = ny * columnCount + nx;
                                if (ids[neighbour] == -1 && bits[neighbour] == value)
                                {
                                    ids[neighbour] = nextId;
                                    stack.Push(neighbour);
                                }
                            }
                        }
                    }
                    members.Add(nextId, cells);
                    nextId++;
                }
            }
            return ids;
        }
    }

    /// <summary>
    /// As ZoneClumperUsingBitArray, limited to a box of cells; cells outside it get id -1.
    /// </summary>
    public static class ZoneClumperUsingBitArrayAndArrays
    {
        /// <summary>
        /// bounds is in cells, with its right and bottom edges (X + Width, Y + Height) included.
        /// Only cells sharing a side join a zone.
        /// </summary>
        public static int[] FindOriginalZonesByScanMethod(int columnCount, int rowCount, BitArray bits, Rect bounds, out Dictionary<int, List<int>> members)
        {
            int xMin = System.Math.Max(0, (int)bounds.X);
            int yMin = System.Math.Max(0, (int)bounds.Y);
            int xMax = System.Math.Min(columnCount - 1, (int)(bounds.X + bounds.Width));
            int yMax = System.Math.Min(rowCount - 1, (int)(bounds.Y + bounds.Height));
            return ZoneClumperUsingBitArray.LabelZones(columnCount, rowCount, bits, xMin, xMax, yMin, yMax, false, out members);
        }
    }
}
