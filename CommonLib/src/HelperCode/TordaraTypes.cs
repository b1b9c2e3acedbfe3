/*
 * Enum with three members numbered 0 to 2, TORDARA first.
 */
namespace CommonLib.HelperCode
{
    public enum TordaraTypes
    {
        TORDARA = 0,
        TCI = 1,
        VRPI = 2
    }
}
