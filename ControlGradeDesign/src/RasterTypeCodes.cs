/*
 * Says whether a raster value covers a cell's area or marks a point; zero means undefined.
 */
namespace ControlGradeDesign
{
    public enum RasterTypeCodes
    {
        Undefined = 0,
        RasterPixelIsArea = 1,
        RasterPixelIsPoint = 2,
        UserDefined = 32767
    }
}
