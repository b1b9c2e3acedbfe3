namespace ControlOverlays
{
    /// <summary>
    /// Ids of the shapes the slope indicator editor draws.
    /// </summary>
    internal enum ShapeIds
    {
        MainLine = 1,
        SideLine,
        SlopeLine,
        MainLineText,
        SideLineText,
        MaxSlopeLineText,
        AngleShape,
        AngleText,
    }
}
