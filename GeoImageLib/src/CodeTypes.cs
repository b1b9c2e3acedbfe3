using System.ComponentModel;

namespace GeoImageLib
{
    /// <summary>
    ///     Raster CS Type Codes (data sets whose content is about measurements of some spatial property)
    /// </summary>
    /// <remarks>
    ///     Use one of the following codes in the GeoKeyDirectory:
    ///     Depending on the central data purpose, please indicate whether the data falls under 1) RasterPixelIsArea or 2) RasterPixelIsPoint:
    /// </remarks>
    public enum RasterTypeCodes
    {
        /// <summary>
        ///     Raster Pixel Is Area
        /// </summary>
        RasterPixelIsArea = 1,

        /// <summary>
        ///     Raster Pixel Is Point
        /// </summary>
        RasterPixelIsPoint = 2,

        /// <summary>
        ///     User defined
        /// </summary>
        [Description("User defined")]
        UserDefined = 32767
    }

    /// <summary>
    ///     Model type codes
    /// </summary>
    /// <remarks>
    ///     Use one of the following codes in the GeoKeyDirectory:
    /// </remarks>
    public enum ModelTypeCodes
    {
        /// <summary>
        ///     Projected
        /// </summary>
        Projected = 1,

        /// <summary>
        ///     Geographic
        /// </summary>
        Geographic = 2,

        /// <summary>
        ///     Geocentric
        /// </summary>
        Geocentric = 3,

        /// <summary>
        ///     User defined
        /// </summary>
        [Description("User defined")]
        UserDefined = 32767
    }
}
