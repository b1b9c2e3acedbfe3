/*
 * Three geometry kinds with explicit values numbered from zero.
 */
namespace CommonLib.HelperCode
{
    public enum ShapefileType
    {
        Point = 0,
        Line = 1,
        Polygon = 2
    }
}
