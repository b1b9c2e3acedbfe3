namespace GeoImageLib.CoordinateTransform
{
    /// <summary>
    /// Hemisphere
    /// </summary>
    public enum Hemisphere
    {
        /// <summary>
        /// Northern hemisphere
        /// </summary>
        North = 1,
        /// <summary>
        /// Unknown hemisphere
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// Southern hemisphere
        /// </summary>
        South = -1
    }
}
