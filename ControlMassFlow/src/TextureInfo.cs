/*
 * Holds one texture's image or drawing with its 3D extent, source, flags and opacity, which
 * defaults to fully opaque.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ThreeD;

namespace ControlMassFlow
{
    public class TextureInfo
    {
        public BitmapSource Bitmap;
        public Drawing Drawing;
        public Extent3d Extent;
        public object Source;
        public bool IsApplied;
        public bool CoversGrid;
        public double Opacity = 1;
    }
}
