/*
 * Maps geographic coordinates into a pixel box: X is measured from GeoOrigin.X, and Y is flipped
 * against the top of the extent (GeoOrigin.Y + GeoSize.Height), so larger geographic Y lands
 * nearer the pixel top.
 */
using System.Windows;

namespace ControlOverlays
{
    public class GeoToPixelTransform
    {
        public System.Windows.Point GeoOrigin;
        public System.Windows.Size GeoSize;
        public System.Windows.Size PixelSize;

        public GeoToPixelTransform()
        { 
        }

        public GeoToPixelTransform(System.Windows.Point geoOrigin, System.Windows.Size geoSize, System.Windows.Size pixelSize)
        {
            GeoOrigin = geoOrigin;
            GeoSize = geoSize;
            PixelSize = pixelSize;
        }


        public System.Windows.Point GetPixelCoordinate(System.Windows.Point geoPoint)
        {
            double pixelWidth = PixelSize.Width;      //`this is assuming the pixel with matches proportion to output height

            double geoWidth = GeoSize.Width;

            // One scale, taken from the widths, serves both axes, so Y stays in proportion only
            // when PixelSize has GeoSize's aspect. For example, origin (100,200), size 50x25 and
            // pixel width 200 give scale 4 and map (110,220) to (40,20).
            double scale = pixelWidth / geoWidth;

            double geoHeight = GeoSize.Height;

            // inverted xformed
            double calcX = (geoPoint.X - GeoOrigin.X) * scale;
            double calcY = ((GeoOrigin.Y + geoHeight) - geoPoint.Y) * scale;
            return new System.Windows.Point(calcX, calcY);
        }

        public double GetPixelLength(double geoLength)
        {
            // A zero geographic width yields 0 instead of dividing by zero.
            if (GeoSize.Width == 0)
                return 0;

            return PixelSize.Width / GeoSize.Width * geoLength;
        }

    }
}
