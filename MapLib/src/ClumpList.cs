using System.Collections.Generic;

namespace MapLib
{
    /// <summary>
    /// The clumps of a grid: the clump id of each cell (row-major) and the cells of each clump.
    /// </summary>
    public class ClumpList
    {
        public ClumpList(int columnCount, int rowCount, int[] zoneIds, Dictionary<int, List<int>> clumpMembers)
        {
            ColumnCount = columnCount;
            RowCount = rowCount;
            ZoneIds = zoneIds;
            ClumpMembers = clumpMembers;
        }

        public int ColumnCount { get; }
        public int RowCount { get; }
        public int[] ZoneIds { get; }
        public Dictionary<int, List<int>> ClumpMembers { get; }
    }
}
