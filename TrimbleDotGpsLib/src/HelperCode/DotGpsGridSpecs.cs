/*
 * Holds the fixed layout of a grid (cell size, row direction in degrees, master bench location,
 * column and row counts, and X/Y bounds). Every field is readonly and set only by the constructor,
 * so an instance never changes once created.
 */
using CommonLib.HelperCode;

namespace TrimbleDotGpsLib.HelperCode
{
    public class DotGpsGridSpecs
    {
        public readonly double cellSize;
        public readonly double rowDirectionDegrees;
        public readonly XYZPoint masterBenchLocation;
        public readonly int columns;
        public readonly int rows;
        public readonly double minX;
        public readonly double maxX;
        public readonly double minY;
        public readonly double maxY;

        /// <summary>
        /// Each argument is stored unchanged in its matching field, so callers must pass counts and
        /// min/max bounds that agree with each other.
        /// </summary>
        public DotGpsGridSpecs(double pixelSize, double rowDegrees, XYZPoint MB, int colCount, int rowCount,
            double xMin, double xMax, double yMin, double yMax)
        {
            cellSize = pixelSize;
            rowDirectionDegrees = rowDegrees;
            masterBenchLocation = MB;
            columns = colCount;
            rows = rowCount;
            minX = xMin;
            maxX = xMax;
            minY = yMin;
            maxY = yMax;
        }
    }
}
