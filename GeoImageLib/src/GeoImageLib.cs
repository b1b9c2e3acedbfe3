/*
 * Declares two enums whose members carry explicit numeric codes: angular unit identifiers and TIFF
 * and GeoTIFF tag numbers. Each member is tied to a fixed external code, so renumbering one
 * changes which code it stands for.
 */
namespace GeoImageLib
{
    public enum AngularUnitsCodes
    {
        Angular_Radian = 9101,
        Angular_Degree = 9102,
        Angular_Arc_Minute = 9103,
        Angular_Arc_Second = 9104,
        Angular_Grad = 9105,
        Angular_Gon = 9106,
        Angular_DMS = 9107,
        Angular_DMS_Hemisphere = 9108
    }

    public enum EXIFTags
    {
        /// <summary>
        /// Each hex value and its trailing decimal comment give the same tag number, so keep both
        /// in step when editing.
        /// </summary>
        PixelScale = 0x830e, // comes with EXIF, alternative is WorldFile. 33550
        ModelTiePoint = 0x8482, // 33922
        ModelTransformation = 0x85D8, // comes with EXIF // 34264
        GeoTiffDirectory = 0x87AF, // 34735
        GeoTiffDoubleParams = 0x87B0, // 34736
        GeoTiffAsciiParams = 0x87B1, // 34737
        ImageWidth = 0x0100,
        ImageHeight = 0x0101,
        BitsPerSample = 0x0102,
        Compression = 0x0103,
        Photometric = 0x0106,
        Thresholding = 0x0107,
        StripOffsets = 0x0111,
        SamplesPerPixel = 0x0115,
        RowsPerStrip = 0x0116,
        StripByteCounts = 0x0117,
        XResolution = 0x011A,
        YResolution = 0x011B,
        PlanarConfig = 0x011C
    }
}
