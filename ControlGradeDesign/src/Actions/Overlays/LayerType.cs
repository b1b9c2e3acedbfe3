/*
 * Names the three kinds of overlay layer: boundary, region and overlay.
 */
namespace ControlGradeDesign.Actions.Overlays
{
    public enum LayerType
    {
        Boundary = 0,
        Region = 1,
        Overlay = 2
    }
}
