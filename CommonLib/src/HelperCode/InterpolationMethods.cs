/*
 * Interpolation choices: None first, then nearest neighbor, bilinear quadrilateral, closest
 * triangle.
 */
namespace CommonLib.HelperCode
{
    public enum InterpolationMethods
    {
        None,
        NearestNeighbor,
        BilinearQuadrilateral,
        ClosestTriangle
    }
}
