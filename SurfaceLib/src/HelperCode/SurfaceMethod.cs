namespace SurfaceLib.HelperCode
{
    /// <summary>
    /// Method of interpolation for regions containing a single polygon.
    /// </summary>
    public enum SurfaceMethod
    {
        ///<summary>The height is evaluated at the nearest measurement point only</summary>
        NearestNeighbour = 1,
        ///<summary>Height is a distanceweighted average of two nearest measurement points</summary>
        NearestTwo,
        ///<summary>Height is a triangular surface, given as a distanceweighted average of three measurement points surrounding the location in question</summary>
        NearestThree
    }
}
