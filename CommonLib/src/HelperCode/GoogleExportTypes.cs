/*
 * Byte-sized export format choice: Kmz, GoogleEarth, or None last.
 */
namespace CommonLib.HelperCode
{
    public enum GoogleExportTypes : byte
    {
        Kmz,
        GoogleEarth,
        None
    }
}
