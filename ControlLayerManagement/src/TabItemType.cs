/*
 * Enumerates four tab item types: Elevations, Boundaries, Regions and Overlays, numbered 0 to 3.
 */
namespace ControlLayerManagement
{
    public enum TabItemType
    {
        Elevations = 0,
        Boundaries = 1,
        Regions = 2,
        Overlays = 3
    }
}
