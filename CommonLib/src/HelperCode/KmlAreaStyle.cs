/*
 * How KML areas are drawn: filled, outlined, or both.
 */
namespace CommonLib.HelperCode
{
    public enum KmlAreaStyle
    {
        Filled,
        Outlined,
        Filled_Outlined
    }
}
