using System.Drawing;

namespace GeoImageLib
{
    internal static class ColorExtensions
    {
        /// <summary>
        /// KML colours are aabbggrr: alpha in the high byte, then blue, green and red.
        /// </summary>
        internal static Color AbgrToColor(this uint abgr)
        {
            return Color.FromArgb((int)(abgr >> 24), (int)(abgr & 0xFF), (int)((abgr >> 8) & 0xFF), (int)((abgr >> 16) & 0xFF));
        }
    }
}
