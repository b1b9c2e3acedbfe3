using System.Linq;
using System.Windows.Input;

namespace CommonWindows.HelperCode;

/// <summary>
/// Some helpers for checking mouse events. Note that a mouse can always send events that are "not released" AND "not pressed"
/// </summary>
public static class MouseHelpers
{
    /// <summary>
    /// The "left" button is pressed and none of the other buttons are pressed at the same time
    /// </summary>
    public static bool IsOnlyLeftPressed
    {
        get
        {
            // Returns false while another button is held with left, so chords are told apart.
            return Mouse.LeftButton == MouseButtonState.Pressed
                && new[]
                {
                    Mouse.RightButton,
                    Mouse.MiddleButton,
                    Mouse.XButton1,
                    Mouse.XButton2,
                }
                .All(b => b == MouseButtonState.Released);
        }
    }

    /// <summary>
    /// A single variable that enumerates exactly which buttons are pressed
    /// </summary>
    public static MouseButtonType PressedMouseButtons
    {
        get
        {
            // These are combined as flags, so several buttons can be reported at once.
            var result = MouseButtonType.None;

            if (Mouse.LeftButton == MouseButtonState.Pressed)
                result |= MouseButtonType.Left;
            if (Mouse.RightButton == MouseButtonState.Pressed)
                result |= MouseButtonType.Right;
            if (Mouse.MiddleButton == MouseButtonState.Pressed)
                result |= MouseButtonType.Middle;
            if (Mouse.XButton1 == MouseButtonState.Pressed)
                result |= MouseButtonType.XButton1;
            if (Mouse.XButton2 == MouseButtonState.Pressed)
                result |= MouseButtonType.XButton2;

            return result;
        }
    }
}
