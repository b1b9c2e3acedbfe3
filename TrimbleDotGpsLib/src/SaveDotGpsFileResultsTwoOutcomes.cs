namespace TrimbleDotGpsLib
{
    /// <summary>
    /// Processing results for the Dot GPS File Save Function
    /// </summary>
    public enum SaveDotGpsFileResults
    {
        /// <summary>
        /// Values match the two outcomes of SaveDotGpsFile.
        /// </summary>
        Success = 0,
        FailedDueToSizeConstraints = 1
    }
}
