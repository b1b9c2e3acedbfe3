using SharpKml.Base;
using System.Windows.Media;

namespace ControlOverlays
{
    internal static class KmlColorExtensions
    {
        /// <summary>
        /// The colour as KML writes it (alpha, blue, green, red).
        /// </summary>
        public static Color32 ToKmlColor(this Color color)
        {
            return new Color32(color.A, color.B, color.G, color.R);
        }
    }
}
