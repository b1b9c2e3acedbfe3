/*
 * Pairs an array of EGIS shapefile data attributes with a CSV string.
 */
using EGIS.ShapeFileLib;

namespace JohnDeereInterface
{
    public class ShapefileResult
    {
        public DataAttribute[] Units;
        public string CSV;
    }
}
