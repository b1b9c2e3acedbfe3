using System.Windows;

namespace GeoImageLib.GeoImages
{
    /// <summary>
    /// A <see cref="GeoImage"/> based on a shapefile.
    /// </summary>
    internal class ShapeFile : GeoImage
    {
        /// <summary>
        /// Creates a copy of this <see cref="ShapeFile"/>
        /// </summary>
        /// <returns>A copy of this <see cref="GeoImage"/>.</returns>
        public override GeoImage Clone()
        {
            // Copies the name, extent, zone and hemisphere. The bitmap object is shared with this
            // instance, not duplicated.
            return new ShapeFile
            {
                Name = Name,
                Bitmap = Bitmap,
                Extent = Extent,
                UtmNS = UtmNS,
                UtmZone = UtmZone
            };
        }
    }
}
