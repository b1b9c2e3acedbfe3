/*
 * Declares the option sets used by surface design: fit type, plane offset kind, selection mode,
 * slope indicator mode and how a result is applied to the surface.
 */
using System.Windows;

namespace ControlPlaneOfBestFit
{
    public enum SurfaceDesignTypeMode
    {
        PlaneOfBestFit,
        DirectionalPlaneOfBestFit,
        MultiFit,
        OmniFit,
        Smooth,
        Duplicate
    }

    public enum PlaneOffsetType
    {
        None,
        Vertical,
        CutFillRatio,
        Volume
    }

    /// <summary>
    /// None is the zero value, so it is what an unassigned SelectionMode holds.
    /// </summary>
    public enum SelectionMode
    {
        None,
        Boundary,
        Region,
        RegionPart
    }

    public enum SlopeIndicatorMode
    {
        Automatic,
        Manual
    }

    public enum SurfaceOperation
    {
        Replace,
        Merge,
        Clear
    }
}
