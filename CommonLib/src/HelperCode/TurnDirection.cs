/*
 * Turn choices valued 0 to 2, with Straight between Left and Right.
 */
namespace CommonLib.HelperCode
{
    public enum TurnDirection
    {
        Left = 0,
        Straight = 1,
        Right = 2
    }
}
