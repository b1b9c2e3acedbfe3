/*
 * Lists the clip modes for a value range: ClipInternal, ClipExternal or NoClip.
 */
namespace ControlLayerManagement.Models
{
    public enum RangeClipMode
    {
        ClipInternal = 0,
        ClipExternal = 1,
        NoClip = 2
    }
}
