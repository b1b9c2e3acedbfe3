/*
 * Builds a georeferenced image from a raster file and its world file, with an optional .prj beside
 * the image setting the UTM zone and hemisphere. Create checks the path, picks the first existing
 * world-file candidate, loads and freezes the bitmap, then takes zone and hemisphere from the .prj
 * projection or from the caller. It rejects images whose zone differs from the caller's zone, and
 * turns the world-file origin and Y scale into a minimum Y coordinate and a sign-flipped Y scale,
 * from which Extent is built.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using CommonLib.HelperCode;
using ProjNet.CoordinateSystems;
using ProjNet.IO.CoordinateSystems;
using static NGettext.Wpf.Translation;

namespace GeoImageLib.GeoImages
{
    /// <inheritdoc />
    /// <summary>
    /// A <see cref="GeoImage"/> georeferenced by an accompanying world file.
    /// </summary>
    internal class WorldFileBased : GeoImage
    {
        #region Public Methods

        /// <summary>
        /// Create a <see cref="WorldFileBased"/> from the specified file.
        /// </summary>
        /// <param name="filename">absolute path to the image</param>
        /// <param name="utmZone">Desired UTM zone, this image must intersect this zone.</param>
        /// <param name="utmNs">Y/n Hemisphere, this image must intersect this Hemisphere.</param>
        /// <returns>A <see cref="WorldFileBased"/> if the image and world file exist.</returns>
        public static WorldFileBased Create(string filename, int utmZone, string utmNs)
        {
            if (string.IsNullOrWhiteSpace(filename))
                throw new ArgumentException(@"Parameter was null or empty", nameof(filename));

            if (!File.Exists(filename))
                throw new FileNotFoundException(@"File doesn't exist (" + filename + @")");

            // The first candidate that exists on disk wins, so candidate order decides precedence;
            // the error message lists every candidate tried.
            var possibleWorldFileExtensions = WorldFile.GetWorldFilePathFromImagePath(filename);
            var worldFileName = possibleWorldFileExtensions.FirstOrDefault(File.Exists);
            if (worldFileName == null)
                throw new GeoImageException(_("The file you have specified does not appear to have internal georeference info or an accompanying World File. expected to find one of: ({0})", string.Join(@", ", possibleWorldFileExtensions)));

            // The bitmap's pixel height is needed below to turn the world-file origin into the
            // minimum Y coordinate.
            var bitmap = loadImage(filename);
            WorldFile wf = WorldFile.Load(worldFileName);

            // Start from the caller's values; a recognised .prj overrides them.
            string hemisphere = utmNs;
            int zone = utmZone;
            string filenameWithNewExtension = Path.ChangeExtension(filename, @".prj");
            if (File.Exists(filenameWithNewExtension))
            {
                // A geographic system does not cast to ProjectedCoordinateSystem, so it yields
                // null and is rejected next.
                var prjReader = CoordinateSystemWktReader.Parse(File.ReadAllText(filenameWithNewExtension)) as ProjectedCoordinateSystem;
                if (prjReader == null)
                {
                    throw new NotImplementedException(_("Maybe this file has a worldfile in spherical coordinates? Tell Sam to make this program able to deal with such animals"));
                }
                string gcs = prjReader.GeographicCoordinateSystem.Name.ToUpperInvariant();

                // Only these datum names and a transverse Mercator projection are examined
                // further; anything else keeps the caller's zone and hemisphere, which still face
                // the checks below.
                if (gcs == @"GCS_WGS_1984" || gcs == @"WGS84_/_GEOGRAPHIC" || gcs == @"GCS_GEOGRAPHIC COORDINATE SYSTEM")
                {
                    if (prjReader.Projection.ClassName.ToUpperInvariant() == @"TRANSVERSE_MERCATOR")
                    {
                        // With an EPSG authority, zone and hemisphere both come from the authority
                        // code.
                        if (prjReader.Authority.ToUpperInvariant() == @"EPSG")
                        {
                            zone = CoordsConvert.GetUtmZoneFromSRID((int)prjReader.AuthorityCode);
                            hemisphere = CoordsConvert.GetUtmNSFromSRID((int)prjReader.AuthorityCode);
                        }
                        else if (prjReader.Authority == @"")
                        {
                            // A false northing of exactly 10,000,000 marks the south; any other
                            // value, including 0, gives north.
                            if (prjReader.Projection.GetParameter(@"false_northing").Value == 10000000.000)
                                hemisphere = @"S";
                            else
                                hemisphere = @"N";
                            ProjectionParameter cmp = prjReader.Projection.GetParameter(@"central_meridian");
                            // Zone from central meridian: 9 gives 1.5, rounded away from zero to
                            // 2, so 30+2=32; -3 gives -1, so 31-1=30; 177 gives 60; -177 gives 1.
                            // A meridian of 0 takes the second branch and gives 31.
                            zone = (cmp.Value > 0) ? 30 + (int)Math.Round(cmp.Value / 6.0, 0, MidpointRounding.AwayFromZero) : 31 + (int)Math.Round(cmp.Value / 6.0, 0, MidpointRounding.AwayFromZero);
                        }
                        else
                        {
                            throw new InvalidOperationException(_("Can't figure out which zone it's meant to be in. Ask Sam to look at this"));
                        }
                    }
                }
                // Runs for every .prj that parses as projected, so a bad zone from any branch, or
                // an unusable caller zone on the fall-through path, stops here.
                if (!CoordsConvert.IsUtmZone(zone))
                {
                    throw new InvalidOperationException(_("There was an issue parsing the geo reference information for this worldfile. Please send to support for analysis."));
                }
            }
            else
            {
                // Without a .prj, an origin inside longitude and latitude ranges counts as
                // geographic and is rejected; otherwise only the caller can supply the zone, so it
                // must be a valid UTM zone.
                if (wf.XOrigin >= -180 && wf.XOrigin < 180 && wf.YOrigin >= -90 && wf.YOrigin < 90)
                {
                    throw new NotImplementedException(_("It seems that this file has a worldfile in spherical coordinates? Tell Sam to make this program able to deal with such animals"));
                }
                if (!CoordsConvert.IsUtmZone(zone))
                {
                    throw new InvalidOperationException(_("This geoimage requires additional location context. Please load a nearby project (in the same UTM Zone)."));
                }
            }
            // After this check the zone always equals utmZone; only the zone is compared, so a
            // hemisphere read from the .prj may still differ from utmNs.
            if (zone != utmZone)
            {
                throw new InvalidOperationException(_("The file '{0}' seems to be quite far from your existing surface (it's in a different UTM zone). Please tell the support staff if you want this to be supported", Path.GetFileName(filename)));
            }
            // Example: YOrigin 5000, YScale -0.5 and a height of 100 pixels give MinimumYCoord
            // 5000 + 100 × -0.5 = 4950 and ImageYScale 0.5, so Height is 50 and the image spans
            // 4950 to 5000.
            return new WorldFileBased
            {
                ImagePixelHeight = bitmap.PixelHeight,
                ImagePixelWidth = bitmap.PixelWidth,
                ImageXScale = wf.XScale,
                ImageYScale = -1 * wf.YScale,
                MinimumXCoord = wf.XOrigin,
                MinimumYCoord = wf.YOrigin + bitmap.PixelHeight * wf.YScale,
                UtmZone = zone,
                UtmNS = hemisphere,
                Bitmap = bitmap,
                Name = Path.GetFileNameWithoutExtension(filename)
            };
        }

        #endregion Public Methods

        #region Public Properties

        public double MinimumXCoord { get; set; }
        public double MinimumYCoord { get; set; }
        /// <summary>
        /// Height keeps ImageYScale's sign, while Width can be negative and Extent takes its
        /// absolute value.
        /// </summary>
        public double Height => ImagePixelHeight * ImageYScale;
        public double Width => ImagePixelWidth * ImageXScale;
        public int ImagePixelWidth { get; set; }
        public int ImagePixelHeight { get; set; }
        public double ImageXScale { get; set; }
        public double ImageYScale { get; set; }

        /// <summary>
        /// Rect takes a corner plus a size, so the minimum X and Y are the corner and the extent
        /// grows from there.
        /// </summary>
        public override Rect Extent => new Rect(MinimumXCoord, MinimumYCoord, Math.Abs(Width), Height);

        #endregion Public Properties

        #region Private Methods

        /// <summary>
        /// Repeats Create's path checks so that it can also be called on its own.
        /// </summary>
        private static WriteableBitmap loadImage(string filename)
        {
            if (string.IsNullOrWhiteSpace(filename))
                throw new ArgumentException(@"Parameter was null or empty", nameof(filename));

            if (!File.Exists(filename))
                throw new FileNotFoundException(@"File doesn't exist (" + filename + @")");

            WriteableBitmap frozenClippedImage;
            // System.Drawing.Bitmap.FromFIle(filepath) can't create 32bit RGBA formatted bitmaps
            // Therefore you should just use a BitmapFrame created by TiffBitmapDecoder
            if (Path.GetExtension(filename).ToUpperInvariant() == @".TIFF" || Path.GetExtension(filename).ToUpperInvariant() == @".TIF")
            {
                // Only the first frame of a multi-frame TIFF is used.
                var decoder = new TiffBitmapDecoder(new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
                frozenClippedImage = new WriteableBitmap(decoder.Frames[0]);
            }
            else
            {
                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
                // RelativeOrAbsolute accepts either form of the path passed through from Create.
                bitmap.UriSource = new Uri(filename, UriKind.RelativeOrAbsolute);
                bitmap.EndInit();
                frozenClippedImage = new WriteableBitmap(bitmap);
            }
            // Freezing makes the bitmap read-only, so it can be used from threads other than the
            // one that created it.
            frozenClippedImage.Freeze();
            return frozenClippedImage;
        }

        /// <summary>
        /// Creates a copy of this <see cref="WorldFileBased"/>
        /// </summary>
        /// <returns>A copy of this <see cref="GeoImage"/>.</returns>
        public override GeoImage Clone()
        {
            // The copy shares the same Bitmap object instead of duplicating pixels, and
            // ImageYScale is copied already sign-flipped.
            return new WorldFileBased
            {
                Name = Name,
                Bitmap = Bitmap,
                MinimumXCoord = MinimumXCoord,
                MinimumYCoord = MinimumYCoord,
                ImagePixelWidth = ImagePixelWidth,
                ImagePixelHeight = ImagePixelHeight,
                ImageXScale = ImageXScale,
                ImageYScale = ImageYScale,
                UtmNS = UtmNS,
                UtmZone = UtmZone
            };
        }

        #endregion Private Methods
    }
}
