namespace SurfaceLib
{
    /// <summary>
    /// The result of a blend point estimation operation.
    /// </summary>
    public enum BlendResult
    {
        /// <summary>
        /// The estimation is not yet complete.
        /// </summary>
        MoreToGo,
        /// <summary>
        /// The surface does not contain a point with the required maximum slope.
        /// </summary>
        MaxSlopeNotPresent,
        /// <summary>
        /// The iteration limit was reached without the maximum slope being achieved.
        /// </summary>
        MaxedIterations,
        /// <summary>
        /// The algorithm stalled at a solution that does not meet the slope requirement.
        /// </summary>
        Stalled,
        /// <summary>
        /// The estimation completed successfully.
        /// </summary>
        Completed
    }
}
