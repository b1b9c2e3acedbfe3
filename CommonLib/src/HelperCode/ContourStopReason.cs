namespace CommonLib.HelperCode
{
    public enum ContourStopReason
    {
        None,
        ReachedEdge,
        SurfaceTooFlat,
        /// <summary>
        /// The implicit values depend on order.
        /// </summary>
        SelfIntersection, //self intersection
        StopLine,
        Intersection, //intersects a feature or segment already processed
        BeyondABLine
    }
}
