/*
 * Splits a value grid, indexed grid[x, y] with the first dimension as columns, into clumps of
 * side-connected cells holding equal values. Each clump is stored as sorted runs of row-major
 * indices (y * columns + x), and the helpers decode those indices back to x and y.
 * FindZonesByScanMethod must run first because it produces both the clump dictionary and the id
 * grid that the other methods read. Equality goes through double.CompareTo, so NaN cells clump
 * together and can serve as a null value.
 */
using System.Collections.Generic;
using System.Linq;

namespace MapLib
{
    /// <summary>
    /// Clumps of a grid: connected cells (sharing a side) holding the same value, null cells
    /// included. Each clump is kept as runs of row-major cell indices.
    /// </summary>
    public static class ZoneClump
    {
        /// <summary>
        /// Finds every clump. clumpIds holds the clump id of each cell; ids start at 1.
        /// </summary>
        public static Dictionary<uint, List<ClumpSegment>> FindZonesByScanMethod(double[,] grid, out uint[,] clumpIds)
        {
            // The first dimension is taken as columns (x) and the second as rows (y); every index
            // in this class is built as y * columns + x from these.
            int columns = grid.GetLength(0);
            int rows = grid.GetLength(1);
            // A zero id marks a cell not yet in any clump, which is why ids start at 1.
            var ids = new uint[columns, rows];
            var clumps = new Dictionary<uint, List<ClumpSegment>>();
            // An explicit stack instead of recursion keeps a clump covering the whole grid from
            // running out of call depth.
            var stack = new Stack<int>();
            // One buffer is reused for every clump; toSegments sorts it in place before it is
            // cleared for the next clump.
            var cells = new List<uint>();
            uint nextId = 1;
            for (int y = 0; y < rows; y++)
            {
                for (int x = 0; x < columns; x++)
                {
                    // Cells already reached by an earlier flood fill are skipped, so each cell
                    // gets exactly one id.
                    if (ids[x, y] != 0)
                    {
                        continue;
                    }
                    double value = grid[x, y];
                    cells.Clear();
                    // The seed is labelled before it is pushed, as pushIfSame does for every
                    // neighbour, so no cell can enter the stack twice.
                    ids[x, y] = nextId;
                    stack.Push(y * columns + x);
                    while (stack.Count > 0)
                    {
                        int cell = stack.Pop();
                        cells.Add((uint)cell);
                        // Decodes the row-major index, for example cell 7 in a 3-column grid gives
                        // x 1 and y 2.
                        int cx = cell % columns;
                        int cy = cell / columns;
                        pushIfSame(grid, ids, stack, columns, rows, cx - 1, cy, value, nextId);
                        pushIfSame(grid, ids, stack, columns, rows, cx + 1, cy, value, nextId);
                        pushIfSame(grid, ids, stack, columns, rows, cx, cy - 1, value, nextId);
                        pushIfSame(grid, ids, stack, columns, rows, cx, cy + 1, value, nextId);
                    }
                    // Each clump has at least its seed cell, so its segment list is never empty.
                    clumps.Add(nextId, toSegments(cells));
                    nextId++;
                }
            }
            clumpIds = ids;
            return clumps;
        }

        /// <summary>
        /// Labels and pushes a neighbour only when it lies inside the grid, is still unlabelled and
        /// holds the seed's value.
        /// </summary>
        private static void pushIfSame(double[,] grid, uint[,] ids, Stack<int> stack, int columns, int rows, int x, int y, double value, uint id)
        {
            // CompareTo, unlike ==, matches NaN with NaN.
            if (x >= 0 && y >= 0 && x < columns && y < rows && ids[x, y] == 0 && grid[x, y].CompareTo(value) == 0)
            {
                ids[x, y] = id;
                stack.Push(y * columns + x);
            }
        }

        /// <summary>
        /// Sorting makes consecutive indices adjacent, so runs are merged in one pass. A run can
        /// continue across a row end: in a 3-column grid, cells 2 (x 2, y 0) and 3 (x 0, y 1) form
        /// one segment of length 2.
        /// </summary>
        private static List<ClumpSegment> toSegments(List<uint> cells)
        {
            cells.Sort();
            var segments = new List<ClumpSegment>();
            for (int i = 0; i < cells.Count; i++)
            {
                var last = segments.Count == 0 ? null : segments[segments.Count - 1];
                if (last != null && last.StartIndex + last.Length == cells[i])
                {
                    last.Length++;
                }
                else
                {
                    segments.Add(new ClumpSegment(cells[i], 1));
                }
            }
            return segments;
        }

        /// <summary>
        /// Expands each run back into its indices, so StartIndex 4 with Length 3 yields 4, 5 and 6.
        /// </summary>
        private static IEnumerable<uint> cellsOf(List<ClumpSegment> segments)
        {
            return segments.SelectMany(s => Enumerable.Range(0, s.Length).Select(i => s.StartIndex + (uint)i));
        }

        /// <summary>
        /// The value of each clump, read from its first cell.
        /// </summary>
        public static Dictionary<uint, double> GetClumpValues(double[,] grid, Dictionary<uint, List<ClumpSegment>> clumps)
        {
            int columns = grid.GetLength(0);
            var values = new Dictionary<uint, double>(clumps.Count);
            foreach (var clump in clumps)
            {
                // Segments are sorted, so this is the clump's lowest index; all its cells share
                // one value.
                uint first = clump.Value[0].StartIndex;
                values.Add(clump.Key, grid[first % columns, first / columns]);
            }
            return values;
        }

        /// <summary>
        /// The ids of the clumps made of null cells.
        /// </summary>
        public static HashSet<uint> GetSetOfNullClumpIds(double[,] grid, double nullValue, uint[,] clumpIds)
        {
            var nullIds = new HashSet<uint>();
            for (int x = 0; x < grid.GetLength(0); x++)
            {
                for (int y = 0; y < grid.GetLength(1); y++)
                {
                    // CompareTo makes a NaN nullValue match NaN cells.
                    if (grid[x, y].CompareTo(nullValue) == 0)
                    {
                        nullIds.Add(clumpIds[x, y]);
                    }
                }
            }
            return nullIds;
        }

        /// <summary>
        /// The clumps next to the clump, each with the number of cell sides it shares with it.
        /// Null clumps are left out, and a null clump has no neighbours.
        /// </summary>
        public static Dictionary<uint, double> GetSurroundingClumps(Dictionary<uint, List<ClumpSegment>> clumps, uint clumpId, uint[,] clumpIds, HashSet<uint> nullClumpIds)
        {
            var neighbours = new Dictionary<uint, double>();
            // A null clump returns an empty map before any cell is scanned.
            if (nullClumpIds.Contains(clumpId))
            {
                return neighbours;
            }
            int columns = clumpIds.GetLength(0);
            int rows = clumpIds.GetLength(1);
            // Each side of each clump cell is checked once. For example, a one-cell clump whose
            // right and lower neighbours are both clump 5 gives 5 a count of 2.
            foreach (uint cell in cellsOf(clumps[clumpId]))
            {
                int x = (int)(cell % columns);
                int y = (int)(cell / columns);
                countNeighbour(clumpIds, neighbours, nullClumpIds, columns, rows, x - 1, y, clumpId);
                countNeighbour(clumpIds, neighbours, nullClumpIds, columns, rows, x + 1, y, clumpId);
                countNeighbour(clumpIds, neighbours, nullClumpIds, columns, rows, x, y - 1, clumpId);
                countNeighbour(clumpIds, neighbours, nullClumpIds, columns, rows, x, y + 1, clumpId);
            }
            return neighbours;
        }

        private static void countNeighbour(uint[,] clumpIds, Dictionary<uint, double> neighbours, HashSet<uint> nullClumpIds, int columns, int rows, int x, int y, uint clumpId)
        {
            if (x < 0 || y < 0 || x >= columns || y >= rows)
            {
                return;
            }
            // Same-clump and null-clump neighbours are dropped; off-grid sides were already
            // dropped above.
            uint id = clumpIds[x, y];
            if (id == clumpId || nullClumpIds.Contains(id))
            {
                return;
            }
            // TryGetValue leaves count at 0 for a first sighting, so the entry starts at 1.
            neighbours.TryGetValue(id, out double count);
            neighbours[id] = count + 1;
        }

        public static bool ClumpIsOnBorder(List<ClumpSegment> segments, int columnCount, int rowCount)
        {
            // Any cell in the first or last column or row puts the clump on the border; Any stops
            // at the first such cell.
            return cellsOf(segments).Any(cell =>
            {
                long x = cell % columnCount;
                long y = cell / columnCount;
                return x == 0 || y == 0 || x == columnCount - 1 || y == rowCount - 1;
            });
        }

        /// <summary>
        /// Gives the cells of clump oldId the id newId in clumpIds.
        /// </summary>
        public static void ChangeClumpId(uint oldId, uint newId, Dictionary<uint, List<ClumpSegment>> clumps, uint[,] clumpIds)
        {
            int columns = clumpIds.GetLength(0);
            // Only the id grid is rewritten; the clumps dictionary still lists these cells under
            // oldId.
            foreach (uint cell in cellsOf(clumps[oldId]))
            {
                clumpIds[cell % columns, cell / columns] = newId;
            }
        }
    }
}
