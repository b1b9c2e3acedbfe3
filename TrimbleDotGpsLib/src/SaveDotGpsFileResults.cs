/*
 * Outcomes of saving a .gps file, including failure caused by size limits.
 */
namespace TrimbleDotGpsLib
{
    public enum SaveDotGpsFileResults
    {
        Success,
        FailedDueToSizeConstraints,
        Failed
    }
}
