namespace SurfaceLib.HelperCode
{
    /// <summary>
    /// Selection of radial basis function for interpolation.
    /// </summary>
    public enum RadialBasisFunctions
    {
        /// <summary>
        /// R*R*log(R)
        /// </summary>
        r2logr,

        /// <summary>
        /// R*R*log(2*R)
        /// </summary>
        r2logr2,

        /// <summary>
        /// R*R*(log(R)-1)
        /// </summary>
        r2logrminus1
    }
}
