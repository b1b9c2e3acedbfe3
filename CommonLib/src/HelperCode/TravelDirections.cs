
/*
 * Byte-based motion states, numbered implicitly from 0 to 3 in declaration order.
 */
namespace CommonLib.HelperCode
{
    public enum TravelDirections : byte
    {
        Stopped,
        Forward,
        Reverse,
        Unknown,
    }
}
