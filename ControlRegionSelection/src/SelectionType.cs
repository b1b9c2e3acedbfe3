namespace ControlRegionSelection
{
    /// <summary>
    /// How a newly selected area combines with the current selection: Shift adds, Ctrl subtracts,
    /// otherwise it replaces.
    /// </summary>
    public enum SelectionType
    {
        Replace,
        Add,
        Subtract
    }
}
