/*
 * Byte-sized coordinate system choice: geographic, UTM, or None last.
 */
namespace CommonLib.HelperCode
{
    public enum CoordinateType : byte
    {
        Geographic,
        UTM,
        None
    }
}
