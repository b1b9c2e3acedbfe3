
/*
 * Byte-based speed units numbered implicitly in declaration order, from MetersPerSecond at 0 to
 * MilesPerHour at 6.
 */
namespace CommonLib.HelperCode
{
    public enum VelocityUnitTypes : byte
    {
        MetersPerSecond,
        FeetPerSecond,
        MetersPerMinute,
        FeetPerMinute,
        MetersPerHour,
        KilometersPerHour,
        MilesPerHour,
    }
}
