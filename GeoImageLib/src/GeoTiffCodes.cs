namespace GeoImageLib
{
    /// <summary>
    /// TIFF tag IDs read from a GeoTIFF (same values as the matching <see cref="EXIFTags"/>).
    /// </summary>
    public enum TIFFTAG
    {
        ImageWidthTag = 256,
        ImageLengthTag = 257,
        ModelPixelScaleTag = 33550,
        ModelTiePointsTag = 33922,
        GeotiffDirectoryInfo = 34735,
        GeotiffAsciiParams = 34737
    }

    /// <summary>
    /// GeoKey IDs of the GeoTIFF key directory (GeoTIFF spec 6.2).
    /// </summary>
    public enum TIFFGeoKey
    {
        /// <summary>
        /// Key ID 0 is no GeoKey; such entries are skipped.
        /// </summary>
        GTRASTERTYPE = 0,
        GTMODELTYPEGEOKEY = 1024,
        GTRASTERTYPEGEOKEY = 1025,
        GTCITATIONGEOKEY = 1026,
        GEOGRAPHICTYPEGEOKEY = 2048,
        GEOGCITATIONGEOKEY = 2049,
        GEOGLINEARUNITSGEOKEY = 2052,
        GEOGANGULARUNITSGEOKEY = 2054,
        PROJECTEDCSTYPEGEOKEY = 3072,
        PROJLINEARUNITSGEOKEY = 3076
    }

    /// <summary>
    /// EPSG geographic coordinate system codes.
    /// </summary>
    public enum GeographicCSTypeCodes
    {
        GCS_WGS_84 = 4326,
        UserDefined = 32767
    }

    /// <summary>
    /// EPSG linear unit codes.
    /// </summary>
    public enum LinearUnitsCodes
    {
        Linear_Meter = 9001,
        Linear_Foot = 9002,
        Linear_Foot_US_Survey = 9003
    }
}
