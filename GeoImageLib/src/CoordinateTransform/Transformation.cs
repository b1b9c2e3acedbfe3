namespace GeoImageLib.CoordinateTransform
{
    /// <summary>
    /// Transformation type
    /// </summary>
    public enum Transformation
    {
        /// <summary>
        /// Latitude, Longitude to UTM
        /// </summary>
        LatLon2Utm,
        /// <summary>
        /// UTM to Latitude, Longitude
        /// </summary>
        Utm2LatLon,
        /// <summary>
        /// Null transformation
        /// </summary>
        Null
    }
}
