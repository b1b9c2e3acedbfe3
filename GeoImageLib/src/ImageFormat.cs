namespace GeoImageLib
{
    /// <summary>
    /// Image format
    /// </summary>
    public enum ImageFormat
    {
        /// <summary>
        /// Tiff (recommended for GeoTiff)
        /// </summary>
        TIFF,
        /// <summary>
        /// Png
        /// </summary>
        PNG,
        /// <summary>
        /// GIF
        /// </summary>
        GIF,
        /// <summary>
        /// JPEG (lossy storer, poor quality)
        /// </summary>
        JPEG,
        /// <summary>
        /// Windows bitmap, large file sizes
        /// </summary>
        BMP
    }
}
