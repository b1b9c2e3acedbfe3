/*
 * Names the GeoTIFF key IDs and a few code values met in LAS GeoKey records. LasGeoKeys.GetKeyName
 * casts a key number to KeyCode, so a known number gives its name and any other gives its digits.
 * The code enums name only Undefined and UserDefined, plus TransverseMercator for transformations.
 * Any other EPSG or GeoTIFF code still fits in these enums as a plain number.
 */
namespace ControlGradeDesign {
  /// <summary>
  /// GeoTIFF GeoKey IDs (GeoTIFF 1.0, section 6.2). Names match the GeoTiffTags properties, so a
  /// key read by number is stored by name.
  /// </summary>
  public enum KeyCode {
    /// <summary>
    /// The keys fall in blocks: 1024 for configuration, 2048 for geographic, 3072 for projected and
    /// 4096 for vertical, each numbered consecutively.
    /// </summary>
    GTModelTypeGeoKey = 1024,
    GTRasterTypeGeoKey = 1025,
    GTCitationGeoKey = 1026,
    GeographicTypeGeoKey = 2048,
    GeogCitationGeoKey = 2049,
    GeogGeodeticDatumGeoKey = 2050,
    GeogPrimeMeridianGeoKey = 2051,
    GeogLinearUnitsGeoKey = 2052,
    GeogLinearUnitSizeGeoKey = 2053,
    GeogAngularUnitsGeoKey = 2054,
    GeogAngularUnitSizeGeoKey = 2055,
    GeogEllipsoidGeoKey = 2056,
    GeogSemiMajorAxisGeoKey = 2057,
    GeogSemiMinorAxisGeoKey = 2058,
    GeogInvFlatteningGeoKey = 2059,
    GeogAzimuthUnitsGeoKey = 2060,
    GeogPrimeMeridianLongGeoKey = 2061,
    ProjectedCSTypeGeoKey = 3072,
    PCSCitationGeoKey = 3073,
    ProjectionGeoKey = 3074,
    ProjCoordTransGeoKey = 3075,
    ProjLinearUnitsGeoKey = 3076,
    ProjLinearUnitSizeGeoKey = 3077,
    ProjStdParallel1GeoKey = 3078,
    ProjStdParallel2GeoKey = 3079,
    ProjNatOriginLongGeoKey = 3080,
    ProjNatOriginLatGeoKey = 3081,
    ProjFalseEastingGeoKey = 3082,
    ProjFalseNorthingGeoKey = 3083,
    ProjFalseOriginLongGeoKey = 3084,
    ProjFalseOriginLatGeoKey = 3085,
    ProjFalseOriginEastingGeoKey = 3086,
    ProjFalseOriginNorthingGeoKey = 3087,
    ProjCenterLongGeoKey = 3088,
    ProjCenterLatGeoKey = 3089,
    ProjCenterEastingGeoKey = 3090,
    ProjCenterNorthingGeoKey = 3091,
    ProjScaleAtNatOriginGeoKey = 3092,
    ProjScaleAtCenterGeoKey = 3093,
    ProjAzimuthAngleGeoKey = 3094,
    ProjStraightVertPoleLongGeoKey = 3095,
    ProjRectifiedGridAngleGeoKey = 3096,
    VerticalCSTypeGeoKey = 4096,
    VerticalCitationGeoKey = 4097,
    VerticalDatumGeoKey = 4098,
    VerticalUnitsGeoKey = 4099
  }

  /// <summary>
  /// GeoTIFF code values; any EPSG code may be stored, only the named ones are checked.
  /// </summary>
  public enum ProjectedCSTypeCodes {
    Undefined = 0,
    /// <summary>
    /// In GeoTIFF, 32767 means the system is described by further keys rather than by a code.
    /// </summary>
    UserDefined = 32767
  }

  /// <summary>
  /// Datum, prime meridian, ellipsoid and vertical codes follow the same two-value pattern.
  /// </summary>
  public enum GeodeticDatumCodes {
    Undefined = 0,
    UserDefined = 32767
  }

  public enum PrimeMeridianCodes {
    Undefined = 0,
    UserDefined = 32767
  }

  public enum EllipsoidCodes {
    Undefined = 0,
    UserDefined = 32767
  }

  public enum CoordinateTransformationCodes {
    Undefined = 0,
    /// <summary>
    /// This is the only projection method named, and UTM zones use it.
    /// </summary>
    TransverseMercator = 1,
    UserDefined = 32767
  }

  public enum VerticalCSTypeCodes {
    Undefined = 0,
    UserDefined = 32767
  }
}
