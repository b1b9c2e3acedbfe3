/*
 * Names the two ways a layer can be updated: pan only or complete redraw.
 */
namespace Mapper.HelperCode
{
    public enum LayerUpdateTypes
    {
        UpdateByPanOnly,
        UpdateByCompleteRedraw
    }
}
