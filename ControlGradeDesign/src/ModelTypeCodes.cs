namespace ControlGradeDesign {
  /// <summary>
  /// GeoTIFF model type key values, stored as short integers.
  /// </summary>
  public enum ModelTypeCodes {
    // Short Type
    Undefined = 0, // Undefined.
    Projected = 1, // Projected coordinate system.
    Geographic = 2, // Geographic latitude-longitude system.
    Geocentric = 3, // Geocentric (X,Y,Z) coordinate system.
    UserDefined = 32767 // (0x7FFF) User-defined.
  }
}
