namespace GeoImageLib
{
    /// <summary>
    /// Generic shape type
    /// </summary>
    public enum ShapeType
    {
        /// <summary>
        /// A source holds one shape type only, and each shape returned must match it.
        /// </summary>
        Point,
        Line,
        Polygon,
        /// <summary>
        /// Marks a shape that is made of several parts.
        /// </summary>
        Multiple
    }
}

namespace GeoImageLib.DataSources
{
    /// <summary>
    /// Marker shape types
    /// </summary>
    public enum MarkerShape
    {
        /// <summary>
        /// Circle
        /// </summary>
        Circle,
        /// <summary>
        /// Square
        /// </summary>
        Square,
        /// <summary>
        /// Triangle
        /// </summary>
        Triangle
    }
}
