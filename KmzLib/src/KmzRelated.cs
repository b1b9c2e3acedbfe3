/*
 * Turns a bitmap laid out on a UTM grid into a KMZ archive that holds a reprojected PNG and a KML
 * ground overlay. SaveImageAsKmz calls getKmzPNGFromBitmapSource, which reads each pixel as a
 * 32-bit integer and hands the grid to UtmGrid2LlGridNew for conversion to latitude and longitude.
 * That method returns the PNG stream and passes the lat/lon bounds back through out parameters.
 * Those bounds go to createKmlForLayer, and the PNG and the KML are zipped together. The KML
 * points at the image by the entry name "layer.png", so the two names must stay matched.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Media.Imaging;
using CommonLib.HelperCode;
using Ionic.Zip;
using MapLib;

namespace KmzLib
{
    public static class KmzRelated
    {
        /// <summary>
        /// The envelope is the image's extent in the map units of utmZone, and pixels equal to
        /// nullColor are treated as having no data.
        /// </summary>
        public static void SaveImageAsKmz(string filename, string layerName, BitmapSource bitmapSource, System.Windows.Media.Color nullColor, Rect envelope, string utmZone)
        {
            double north;
            double south;
            double west;
            double east;
            var ms = getKmzPNGFromBitmapSource(bitmapSource, nullColor, envelope, utmZone, out north, out south, out west, out east);
            // Encoding leaves the stream positioned after the PNG, so it is rewound to let the zip
            // entry read the image from its first byte.
            ms.Position = 0;
            var kmlContent = createKmlForLayer(layerName, "layer.png", north, south, west, east);
            using (var zip = new ZipFile())
            {
                zip.AddEntry("layer.png", ms);
                zip.AddEntry("layer.kml", kmlContent); 
                zip.Save(filename);
            }
        }

        /// <summary>
        /// The imageName parameter becomes the overlay's name, and filename becomes the Icon href,
        /// which resolves against the archive's entries.
        /// </summary>
        static string createKmlForLayer(string imageName, string filename, double north, double south, double west, double east)
        {
            var sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            sb.AppendLine("<kml xmlns=\"http://www.opengis.net/kml/2.2\" xmlns:gx=\"http://www.google.com/kml/ext/2.2\" xmlns:kml=\"http://www.opengis.net/kml/2.2\" xmlns:atom=\"http://www.w3.org/2005/Atom\">");
            sb.AppendLine("<GroundOverlay>");
            sb.AppendLine("\t<name>" + System.Security.SecurityElement.Escape(imageName) + "</name>");
            sb.AppendLine("\t<visibility>1</visibility>");
            sb.AppendLine("\t<description><![CDATA[Powered by <a href=\"https://www.solrora.com\">SOLRORA</a>.]]></description>");
            sb.AppendLine("\t<drawOrder>1</drawOrder>");
            sb.AppendLine("\t<Icon>");
            sb.AppendLine("\t\t<href>" + System.Security.SecurityElement.Escape(filename) + "</href>");
            sb.AppendLine("\t\t<refreshMode>onInterval</refreshMode>");
            sb.AppendLine("\t\t<refreshInterval>86400</refreshInterval>");
            sb.AppendLine("\t\t<viewBoundScale>0.75</viewBoundScale>");
            sb.AppendLine("\t</Icon>");
            sb.AppendLine("\t<LatLonBox>");
            // Invariant formatting keeps the decimal separator a dot under every locale, so 45.5
            // is written as "45.5" and never as "45,5".
            sb.AppendLine("\t\t<north>" + north.ToString(System.Globalization.CultureInfo.InvariantCulture) + "</north>");
            sb.AppendLine("\t\t<south>" + south.ToString(System.Globalization.CultureInfo.InvariantCulture) + "</south>");
            sb.AppendLine("\t\t<east>" + east.ToString(System.Globalization.CultureInfo.InvariantCulture) + "</east>");
            sb.AppendLine("\t\t<west>" + west.ToString(System.Globalization.CultureInfo.InvariantCulture) + "</west>");
            sb.AppendLine("\t</LatLonBox>");
            sb.AppendLine("</GroundOverlay>");
            sb.AppendLine("</kml>");
            return sb.ToString();
        }

        /// <summary>
        /// The returned stream is left at its end after the PNG is written, so callers must reset
        /// Position before reading it.
        /// </summary>
        static System.IO.MemoryStream getKmzPNGFromBitmapSource(BitmapSource bitmapSource, System.Windows.Media.Color nullColor, Rect envelope, string utmZone,
         out double north, out double south, out double west, out double east)
        {
            // The null colour is packed as B,G,R,A and read back as a little-endian Int32, the
            // same way each pixel's bytes are read below, so a pixel equal to the null colour
            // compares equal to this value.
            double nullValue = Convert.ToDouble(BitConverter.ToInt32(new byte[] {nullColor.B, nullColor.G, nullColor.R, nullColor.A }, 0));

            // Only the width is used, so cells are taken as square. For example, an envelope 1000
            // units wide over 500 pixels gives a cell size of 2.
            double cellSize = envelope.Width / bitmapSource.PixelWidth;

            // The row stride assumes rows carry no padding.
            var bytesPerPixel = bitmapSource.Format.BitsPerPixel / 8;
            // For example, a 32-bit format gives 4 bytes per pixel, so a 100-pixel row takes 400
            // bytes.
            var stride = bitmapSource.PixelWidth * bytesPerPixel;
            var data = new byte[stride * bitmapSource.PixelHeight];
            bitmapSource.CopyPixels(data, stride, 0);
            double[,] gridValues = new double[bitmapSource.PixelWidth, bitmapSource.PixelHeight];
            for (int y = 0; y < bitmapSource.PixelHeight; y++)
            {
                var offset = y * stride;
                for (int x = 0; x < bitmapSource.PixelWidth; x++)
                {
                    // Each value comes from four bytes read little-endian at the pixel's start,
                    // matching how nullValue was built. The grid is indexed column first, [x, y].
                    gridValues[x, y] = BitConverter.ToInt32(data, offset + (x * bytesPerPixel));
                }
            }

            var grid = new UtmGrid2LlGridNew();
            // The bounds below are read from the grid, so they are only valid after CreateGrid has
            // run.
            grid.CreateGrid(gridValues, nullValue, cellSize, envelope, utmZone, true, InterpolationMethods.BilinearQuadrilateral);
            north = grid.MaxLat;
            south = grid.MinLat;
            west = grid.MinLon;
            east = grid.MaxLon;
            // The PNG is drawn from the lat/lon grid rather than the source pixels, so the image
            // lines up with the LatLonBox written into the KML.
            var writableBitmap = BitmapHelpers.CreateBitmapUsingContinuousColors(grid.LlGrid, nullValue, 0, 0);
            var ms = new System.IO.MemoryStream();
            writableBitmap.PngEncoder().Save(ms);
            return ms;
        }
    }
}
