/*
 * Lists the ways to weight profile values; None, the zero value, is the default.
 */
namespace ControlProfile
{
    public enum ProfileWeightingMethods
    {
        None = 0,
        Bilinear = 1,
        InlineRegression = 2,
        ClosestTriangle = 3
    }
}
