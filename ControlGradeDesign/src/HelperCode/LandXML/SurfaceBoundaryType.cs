/*
 * Lists the kinds of LandXML surface boundary: outer edge, void or island.
 */
namespace ControlGradeDesign.HelperCode.LandXML
{
    public enum SurfaceBoundaryType
    {
        Outer = 0,
        Void = 1,
        Island = 2
    }
}
