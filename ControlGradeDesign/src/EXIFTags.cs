namespace ControlGradeDesign {
  /// <summary>
  /// TIFF tag numbers that are read from elevation files, covering baseline tags, GeoTIFF tags and
  /// GDAL tags.
  /// </summary>
  public enum EXIFTags {
    /// <summary>
    /// GeoTIFF georeferencing tags; the GeoKeys in GEOVector are stored inside the GeoTiffDirectory
    /// tag.
    /// </summary>
    PixelScale = 33550,
    ModelTiePoint = 33922,
    ModelTransformation = 34264,
    GeoTiffDirectory = 34735,
    GeoTiffDoubleParams = 34736,
    GeoTiffAsciiParams = 34737,
    ImageWidth = 256, //0x0100,
    ImageHeight = 257, //0x0101,
    BitsPerSample = 258, //       0x0102,
    Compression = 259, //      0x0103,
    Photometric = 262, // 0x0106,
    Thresholding = 263, // 0x107,
    StripOffsets = 273, // 0x0111,
    Orientation = 274, // 0x0112,
    SamplesPerPixel = 277, //    0x0115,
    RowsPerStrip = 278, //  0x0116,
    StripByteCounts = 279, // 0x0117,
    XResolution = 282, // 0x011A,
    YResolution = 283, // 0x011B,
    PlanarConfig = 284, // 0x011C,
    SampleFormat = 339, // 0x0153,
    SMinSampleValue = 340, //   0x0154,
    SMaxSampleValye = 341, //   0x0155,
    /// <summary>
    /// GDAL's NoData value is stored as text and marks cells that have no elevation.
    /// </summary>
    GDALMetadata = 42112, // 0xA480,
    GDALNoData = 42113, // 0xA481
  }
}
