namespace ControlOverlays.HelperCode
{
    /// <summary>
    /// Why a contour path (or a water path along a contour bank) stopped growing.
    /// </summary>
    public enum ContourStopReason
    {
        None,
        /// <summary>
        /// Still being traced, or the side was not traced.
        /// </summary>
        Incomplete,
        /// <summary>
        /// Reached the edge of the surface (no data).
        /// </summary>
        Boundary,
        Flat,
        /// <summary>
        /// No direction could hold the grade.
        /// </summary>
        SlopeTooHigh,
        SelfIntersection,
        Loop,
        /// <summary>
        /// Ran into another contour's path.
        /// </summary>
        NearbyPath,
        /// <summary>
        /// Crossed one of the stop lines.
        /// </summary>
        StopPolyLine,
        /// <summary>
        /// No start point was found on the start line.
        /// </summary>
        LeftStartError,
        Target,
        TargetBoundaryHit,
        Invalid,
        NoChange,
        Breach,
        UnpassableRow,
        DryStart,
        ImpassibleNeighborhood,
        WaterErosion,
    }
}
