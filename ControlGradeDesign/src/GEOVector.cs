/*
 * GeoTIFF GeoKey identifiers, grouped in numeric blocks: 1024–1026 for model configuration,
 * 2048–2061 for geographic coordinate system keys, 3072–3096 for projected coordinate system keys,
 * and 4096–4099 for vertical keys. The values follow GeoTIFF key numbering, so changing one stops
 * it matching that key.
 */
namespace ControlGradeDesign {
  // From https://makinacorpus.github.io/libgeotiff/geotiff__tags_8h.html
  public enum GEOVector {
    Version = 1,

    Model = 1024,
    Raster = 1025,
    Citation = 1026,

    GeographicType = 2048,
    GeogCitation = 2049,
    GeogGeodeticDatum = 2050,
    GeogPrimeMeridian = 2051,
    GeogLinearUnits = 2052,
    GeogLinearUnitSize = 2053,
    GeogAngularUnits = 2054,
    GeogAngularUnitSize = 2055,
    GeogEllipsoid = 2056,
    GeogSemiMajorAxis = 2057,
    GeogSemiMinorAxis = 2058,
    GeogInvFlattening = 2059,
    GeogAzimuthUnits = 2060,
    GeogPrimeMeridianLong = 2061,

    /// <summary>
    /// The projected block starts at 3072, after a gap following the last geographic key, 2061.
    /// </summary>
    ProjectedCSType = 3072,
    PCSCitation = 3073,
    Projection = 3074,
    ProjCoordTrans = 3075,
    ProjLinearUnits = 3076,
    ProjLinearUnitSize = 3077,
    ProjStdParallel1 = 3078,
    ProjStdParallel2 = 3079,
    ProjNatOriginLong = 3080,
    ProjNatOriginLat = 3081,
    ProjFalseEasting = 3082,
    ProjFalseNorthing = 3083,
    ProjFalseOriginLong = 3084,
    ProjFalseOriginLat = 3085,
    ProjFalseOriginEasting = 3086,
    ProjFalseOriginNorthing = 3087,
    ProjCenterLong = 3088,
    ProjCenterLat = 3089,
    ProjCenterEasting = 3090,
    ProjCenterNorthing = 3091,
    ProjScaleAtNatOrigin = 3092,
    ProjScaleAtCenter = 3093,
    ProjAzimuthAngle = 3094,
    ProjStraightVertPoleLong = 3095,
    ProjRectifiedGridAngle = 3096,

    VerticalCSType = 4096,
    VerticalCitation = 4097,
    VerticalDatum = 4098,
    VerticalUnits = 4099,
  }
}
