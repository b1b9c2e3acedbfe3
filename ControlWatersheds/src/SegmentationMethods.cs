/*
 * Lists three watershed segmentation algorithm choices by name.
 */
namespace ControlWatersheds
{
    public enum SegmentationMethods
    {
        Immersion,
        Rainfall,
        Solneto,
    }
}
