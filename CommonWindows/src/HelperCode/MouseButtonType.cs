using System;

namespace CommonWindows.HelperCode
{
    [Flags]
    public enum MouseButtonType
    {
        /// <summary>
        /// Bit 20 (1048576); each later button doubles it, so buttons combine as distinct flags.
        /// </summary>
        Left = 1024 * 1024,
        None = 0,
        Right = 2 * Left,
        Middle = 4 * Left,
        XButton1 = 8 * Left,
        XButton2 = 16 * Left
    }
}
