/*
 * Turns a KML or KMZ file into a list of georeferenced images that all share one UTM zone and
 * hemisphere. Create loads the KML document, reading it from inside the archive when the name ends
 * in .kmz or .zip. extractAll then pulls ground overlays first and vector placemarks second.
 * Overlay bitmaps are read from the archive, a local path or an HTTP download and reprojected from
 * latitude/longitude to UTM. Placemarks are converted to UTM points and rendered into transparent
 * bitmaps, one per folder or per loose placemark. The zone is fixed by the caller or by the first
 * item found, and any later item more than one zone away aborts the import.
 */
using CommonLib;
using CommonLib.HelperCode;
using GeoImageLib.DataSources;
using Ionic.Zip;
using MapLib;
using NGettext.Wpf;
using SharpKml.Base;
using SharpKml.Dom;
using SharpKml.Engine;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using static NGettext.Wpf.Translation;
using Point = System.Windows.Point;
using Feature = SharpKml.Dom.Feature;

namespace GeoImageLib
{
    /// <summary>
    /// A GeoImage whose bitmap, UTM extent, zone and name come from one ground overlay or one group
    /// of placemarks; instances are built by the static factory methods below, and Clone copies
    /// them.
    /// </summary>
    public class KMLImage : GeoImage
    {
        #region Public Properties

        /// <summary>
        /// This is used for a test harness and is not a recomended way to use this framework
        /// </summary>
        [XmlIgnore]
        [Newtonsoft.Json.JsonIgnore]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Bindable(false)]
        [Browsable(false)]
        public IList<Point> TestingPointsLatLon { get; private set; }

        /// <summary>
        /// This is used for a test harness and is not a recomended way to use this framework
        /// </summary>
        [XmlIgnore]
        [Newtonsoft.Json.JsonIgnore]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Bindable(false)]
        [Browsable(false)]
        public IList<Point> TestingPointsUTM { get; private set; }

        /// <summary>
        /// This is used for testing purposes and is not a recomended way to use this framework
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Bindable(false)]
        [Browsable(false)]
        public static bool IsUnitTesting;

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// Creates a KMLImage by extracting all the overlay images
        /// </summary>
        /// <param name="filename">Kml or KMZ(zipped Kml) filename</param>
        /// <param name="utmZone"></param>
        /// <param name="utmNs"></param>
        /// <returns>List of KMLImage overlays inside KML/KMZ</returns>
        public static List<KMLImage> Create(string filename, int utmZone, string utmNs)
        {
            // The whole file is parsed up front; a missing .kml entry or an unsupported extension
            // throws here, before any image is extracted.
            var kml = LoadKMLOrKMZ(filename);
            return extractAll(filename, kml, utmZone, utmNs);
        }

        /// <summary>
        /// Loads a Kml or KMZ(zipped Kml) file and returns the Kml object within
        /// </summary>
        /// <param name="filename">Kml or KMZ(zipped Kml) filename</param>
        /// <returns></returns>
        public static KmlFile LoadKMLOrKMZ(string filename)
        {
            KmlFile kml = null;
            if (IsKMZ(filename)) // Test for ".kmz"
            {
                using (var compressedKml = ZipFile.Read(filename))
                {
                    // Takes the first entry whose extension is .kml in any letter case, wherever
                    // it sits in the archive; any other .kml entries are ignored.
                    var fileKmlEntry =
                        compressedKml.Entries.FirstOrDefault(
                            e => string.Equals(".kml", Path.GetExtension(e.FileName), StringComparison.OrdinalIgnoreCase));
                    if (fileKmlEntry == null)
                        throw new Exception(_("The KMZ file is invalid. Reason: It didn't contain a valid KML file"));
                    var parser = new Parser();
                    using (var s = fileKmlEntry.OpenReader())
                    {
                        parser.Parse(s, false);
                        kml = KmlFile.Create(parser.Root, true);
                    }
                }
            }
            else if (Path.GetExtension(filename).EqualsIgnoringCase(".kml")) // Is this a ".kml"?
            {
                using (var stream = File.OpenRead(filename))
                {
                    var parser = new Parser();
                    parser.Parse(stream, false);
                    kml = KmlFile.Create(parser.Root, true);
                }
            }
            else
            {
                // Only .kml, .kmz and .zip names reach a parser; the check goes by extension
                // alone, not by file content.
                throw new FileFormatException("Unable to load the file as it didn't end with a .kml or .kmz extension");
            }

            return kml;
        }

        /// <summary>
        /// Case-insensitive, so "MAP.KMZ" and "data.zip" both count as archives; a name with no
        /// extension gives an empty string and returns false.
        /// </summary>
        public static bool IsKMZ(string filename)
        {
            string[] kmzList = { ".zip", ".kmz" };
            var ext = Path.GetExtension(filename).ToLowerInvariant();
            return kmzList.Contains(ext);
        }

        #endregion Public Methods

        #region Private Methods

        private static List<KMLImage> extractAll(string filename, KmlFile kml, int utmZone, string utmNs)
        {
            var rasters = extractImages(kml, filename, utmZone, utmNs);

            if (!CoordsConvert.IsUtmZone(utmZone) && rasters.Any())
            {
                var top = rasters.First();
                utmZone = top.UtmZone;
                utmNs = top.UtmNS;
            }

            var vectors = extractVectors(kml, filename, utmZone, utmNs);

            return rasters.Concat(vectors).ToList();
        }

        private static List<KMLImage> extractImages(KmlFile file, string kmlFilename, int requestedUtmZone, string requestedUtmNs)
        {
            if (file?.Root == null)
            {
                throw new Exception(_("Unable to parse the KML. If you think this is an error please forward the file to the support team"));
            }

            // Flatten walks the whole element tree, so overlays nested at any folder depth are
            // found.
            var features = file.Root.Flatten().ToList();

            // Get the image overlays
            var images = new List<KMLImage>();
            foreach (var groundOverlay in features.OfType<GroundOverlay>())
            {
                // parse out the lat/longs
                var latLonBox = groundOverlay.Bounds;
                // When there is no LatLonBox, the corners of a gx:LatLonQuad are reduced to their
                // bounding box instead; an overlay with neither is skipped.
                if (latLonBox == null)
                {
                    latLonBox = getBoundsFromCoords(groundOverlay.GXLatLonQuad?.Coordinates);
                }

                if (latLonBox == null)
                    continue;

                if (latLonBox.East == null
                    || latLonBox.North == null
                    || latLonBox.West == null
                    || latLonBox.South == null)
                    continue;

                var north = latLonBox.North.Value;
                var east = latLonBox.East.Value;
                var south = latLonBox.South.Value;
                var west = latLonBox.West.Value;

                var bitmap = loadKMLImage(kmlFilename, groundOverlay);
                // The extent is in degrees, with the south-west corner as origin, e.g. west -120,
                // east -119, south 35, north 36 gives Rect(-120, 35, 1, 1).
                var extent = new Rect(west, south, east - west, north - south);

                // The overlay's zone is taken from its north-west corner; the hemisphere below
                // uses the north edge with longitude 0.
                var utmZone = CoordsConvert.GetUtmZone(north, west);
                if (!CoordsConvert.IsUtmZone(requestedUtmZone))
                {
                    requestedUtmZone = utmZone;
                    requestedUtmNs = CoordsConvert.GetUtmNS(north, 0);
                }
                else if (Math.Abs(requestedUtmZone - utmZone) > 1)
                {
                    // Too far from the other zone to merge
                    throw new GeoImageException(_("Unable to import images that are too far from the current surface."));
                }

                // Unary minus on a null Rotation stays null and becomes 0 through ??, so an
                // unrotated overlay is not turned; Item1 is the warped bitmap and Item2 its UTM
                // extent.
                var latLonTransformed = BitmapHelpers.TransformLlBitmapToUtm(bitmap, extent, requestedUtmZone, requestedUtmNs, -latLonBox.Rotation ?? 0);

                // The name is the KML file name without extension, a colon, and the overlay's
                // nearest useful name from getName.
                images.Add(new KMLImage
                {
                    Bitmap = latLonTransformed.Item1,
                    Extent = latLonTransformed.Item2,
                    UtmNS = requestedUtmNs,
                    UtmZone = requestedUtmZone,
                    Name = Path.GetFileNameWithoutExtension(kmlFilename) + ":" + getName(groundOverlay)
                });
            }

            return images;
        }

        /// <summary>
        /// An iterator: nothing runs until extractAll enumerates it, and the zone updates below
        /// only affect this method's locals.
        /// </summary>
        private static IEnumerable<KMLImage> extractVectors(KmlFile file, string kmlFilename, int utmZone, string utmNs)
        {
            var features = file.Root.Flatten().ToList();

            // Placemarks that sit directly in some folder are removed from this list, so each is
            // drawn only once, inside its folder's image; the rest are drawn one image each.
            var allPlacemarks = features.OfType<Placemark>().ToList();
            // Consolidate all placemarks that are in folders into a single "image" not one per place-mark. This assumes that
            // all placemarks in a folder are associated with each other and should be drawn together, which in turn really speeds
            // up drawing if that flag is on.
            foreach (var folder in features.OfType<Folder>())
            {
                // Remove all the placemarks which were found in a folder
                allPlacemarks.RemoveAll(folder.Features.OfType<Placemark>());

                // Each folder yields at most one image, and only when it holds at least one
                // drawable line or polygon.
                foreach (var img in processPlacemarksIntoSingleImage(folder.Features.OfType<Placemark>(), file,
                    Path.GetFileNameWithoutExtension(kmlFilename) + ":" + getName(folder), utmZone, utmNs))
                {
                    yield return img;

                    // First images could push this out so not really valid until after the first image if the user didn't specify the utm zone
                    if (!CoordsConvert.IsUtmZone(utmZone))
                    {
                        utmZone = img.UtmZone;
                        utmNs = img.UtmNS;
                    }
                }
            }

            // Placemarks not directly inside any folder, such as those directly under the
            // Document, each become their own image.
            foreach (var placemark in allPlacemarks)
            {
                // Only one item in the list so the other parameter acts as a default
                foreach (var img in processPlacemarksIntoSingleImage(new[] { placemark }, file,
                    Path.GetFileNameWithoutExtension(kmlFilename) + ":" + getName(placemark), utmZone, utmNs))
                {
                    yield return img;

                    // First images could push this out so not really valid until after the first image if the user didn't specify the utm zone
                    if (!CoordsConvert.IsUtmZone(utmZone))
                    {
                        utmZone = img.UtmZone;
                        utmNs = img.UtmNS;
                    }
                }
            }
        }

#nullable enable
        /// <summary>
        /// Yields zero or one image covering all the given placemarks; the zone and hemisphere are
        /// fixed by the first placemark when the caller passes an invalid zone.
        /// </summary>
        private static IEnumerable<KMLImage> processPlacemarksIntoSingleImage(IEnumerable<Placemark> placemarks, KmlFile file,
            string? name, int requestedUtmZone, string requestedUtmNS)
        {
            // The RawData source is disposed when enumeration finishes or the enumerator is
            // disposed.
            using var source = new RawData(ShapeType.Polygon);

            Pen? lineStyleColor = null;
            int lineThickness = 0;
            Rect extent = new Rect();
            var pointsLatLon = new List<Point>();
            var pointsUtm = new List<Point>();
            foreach (var placemark in placemarks)
            {
                var geometry = placemark.Geometry;
                var vectorArray = (CoordinateCollection?)null;
                var shapeType = ShapeType.Polygon;
                // Only LineString and a Polygon's outer ring are drawn; points, inner rings and
                // other geometry types are skipped.
                if (geometry is LineString ls)
                {
                    vectorArray = ls.Coordinates;
                    shapeType = ShapeType.Line;
                }
                else if (geometry is Polygon p)
                {
                    vectorArray = p.OuterBoundary?.LinearRing?.Coordinates;
                    shapeType = ShapeType.Polygon;
                }

                if (vectorArray == null || !vectorArray.Any())
                    continue;

                var firstPoint = vectorArray.First();
                // Each placemark's zone is judged by its first coordinate only.
                var utmzone = CoordsConvert.GetUtmZone(firstPoint.Latitude, firstPoint.Longitude);
                if (!CoordsConvert.IsUtmZone(requestedUtmZone))
                {
                    requestedUtmZone = utmzone;
                    requestedUtmNS = CoordsConvert.GetUtmNS(firstPoint.Latitude, firstPoint.Longitude);
                }
                else if (Math.Abs(requestedUtmZone - utmzone) > 1)
                {
                    // Too far from the other zone to merge
                    throw new GeoImageException(_("Unable to import images that are too far from the current surface."));
                }

                // All points are projected into the requested zone even when they lie in a
                // neighbouring one.
                var points = vectorArray.Select(c => CoordsConvert.ConvertLlToUtm(c.Latitude, c.Longitude, requestedUtmZone, requestedUtmNS)).ToArray();
                var ext = getExtent(points);
                // An all-zero Rect marks "no extent yet"; later placemarks are merged in with
                // Rect.Union.
                if (extent == new Rect())
                {
                    extent = ext;
                }
                else
                {
                    extent = Rect.Union(ext, extent);
                }

                // Get the polygon style
                var lineStyle = SharpKml.Engine.StyleResolver.CreateResolvedStyle(placemark, file, StyleState.Normal)?.Line;
                // A placemark with no resolvable line style falls back to a default LineStyle,
                // which drops to black and width 8 below.
                if (lineStyle == null)
                {
                    lineStyle = new LineStyle();
                }

                // The line thickness applies to the entire image we'll be using one thickness to cover all pen usages
                if (lineStyle.Width is null or <= 3)
                    lineStyle.Width = 8;
                // Widths that are missing or at most 3 were already raised to 8, and lineThickness
                // keeps the largest width truncated to an int, e.g. widths 2 and 10.6 become 8 and
                // 10, leaving lineThickness 10.
                if (lineStyle.Width > lineThickness)
                    lineThickness = (int)lineStyle.Width.Value;
                // KML colours are stored in ABGR order, so they go through AbgrToColor; a missing
                // colour is black.
                var lineColor = lineStyle.Color is null ? Color.Black : lineStyle.Color.Value.Abgr.AbgrToColor();

                // The pen is replaced for each placemark, so the last drawn placemark's colour and
                // width are used for the whole image.
                lineStyleColor = new Pen(lineColor, (int)lineStyle.Width.Value);

                source.AddFeature(DataSourceHelpers.PointListToSerialArray(points), shapeType);
                // The test points store latitude in X and longitude in Y, while the UTM points
                // store easting in X.
                if (IsUnitTesting)
                {
                    pointsLatLon.AddRange(vectorArray.Select(s => new Point(s.Latitude, s.Longitude)));
                    pointsUtm.AddRange(points);
                }
            }

            // Nothing is yielded when no placemark had usable coordinates.
            if (source.Features?.Any() == true)
            {
                // Convert the vectors into a Bitmap for convienence
                var converter = new Converter
                {
                    PolygonFill = Brushes.Transparent,
                    PolygonOutline = lineStyleColor,
                    LinePen = lineStyleColor,
                    IsBackgroundColorTransparent = true,
                    AntiAlias = true,
                };

                // The bitmap is rendered at 4 pixels per UTM unit, so lines stay smooth when the
                // image is scaled.
                int upscale = 4;
                // The margin is half the line thickness in pixels, e.g. thickness 10 gives 5 * 4 =
                // 20 pixels, so thick lines at the edge are not clipped.
                converter.SetMargin(((lineThickness / 2) * upscale));

                // Adjust the extent after taking into account the line widths and margins
                extent.X -= (lineThickness / 2);
                extent.Y -= (lineThickness / 2);
                extent.Width += (lineThickness);
                extent.Height += (lineThickness);
                // Worked example: an extent of 100 by 50 at thickness 10 is padded by 5 on each
                // side to 110 by 60, giving a 440 by 240 bitmap; an odd thickness such as 9 pads 4
                // on the low side but grows the size by 9.
                using var bitmap = converter.Convert(source, (int)Math.Ceiling(Math.Abs(extent.Width) * upscale), (int)Math.Ceiling(Math.Abs(extent.Height) * upscale));
                var finalImage = bitmap.ToBitmapSource();
                // Freezing the WPF bitmap makes it read-only and lets other threads use it.
                finalImage.Freeze();
                yield return new KMLImage()
                {
                    Bitmap = finalImage,
                    Extent = extent,
                    UtmNS = requestedUtmNS,
                    UtmZone = requestedUtmZone,
                    Name = name,
                    TestingPointsLatLon = IsUnitTesting ? pointsLatLon : null,
                    TestingPointsUTM = IsUnitTesting ? pointsUtm : null,
                };
            }
        }

        /// <summary>
        /// Returns the bounding box of the points; despite the variable names these are UTM
        /// eastings in X and northings in Y. The only caller passes non-empty arrays.
        /// </summary>
        private static Rect getExtent(Point[] points)
        {
            var retVal = new Rect(0, 0, 0, 0);

            var minLongitude = double.MaxValue;
            var maxLongitude = double.MinValue;
            var minLatitude = double.MaxValue;
            var maxLatitude = double.MinValue;

            for (int x = 0; x < points.Length; x++)
            {
                var nextLon = points[x].X;
                var nextLat = points[x].Y;

                if (nextLon < minLongitude)
                    minLongitude = nextLon;
                if (nextLon > maxLongitude)
                    maxLongitude = nextLon;
                if (nextLat < minLatitude)
                    minLatitude = nextLat;
                if (nextLat > maxLatitude)
                    maxLatitude = nextLat;
            }

            retVal.X = minLongitude;
            retVal.Width = maxLongitude - minLongitude;

            retVal.Y = minLatitude;
            retVal.Height = maxLatitude - minLatitude;

            return retVal;
        }

        /// <summary>
        /// Walks up the parents to the first Feature with a non-blank name; hitting a named
        /// Document first stops the search and gives "Untitled layer".
        /// </summary>
        private static string getName(Element element)
        {
            for (; element != null; element = element.Parent)
            {
                // We are on a plain to look for all parent elements until we find one with a name but stop at a named document
                // as that's not going to be a useful name
                if (element is Feature itemWithAName && !string.IsNullOrWhiteSpace(itemWithAName.Name))
                {
                    if (itemWithAName is Document)
                        break;
                    return itemWithAName.Name;
                }
            }

            return "Untitled layer";
        }

        /// <summary>
        /// Returns the smallest box holding every coordinate, with Rotation left unset; only a null
        /// collection returns null. E.g. longitudes -120 and -119.5 with latitudes 35 and 35.6 give
        /// West -120, East -119.5, South 35, North 35.6.
        /// </summary>
        internal static LatLonBox getBoundsFromCoords(CoordinateCollection coordinates)
        {
            if (coordinates == null)
                return null;

            var latBox = new LatLonBox
            {
                East = double.MinValue,
                West = double.MaxValue,
                South = double.MaxValue,
                North = double.MinValue
            };

            foreach (var coordinate in coordinates)
            {
                latBox.East = Math.Max(coordinate.Longitude + 1000, latBox.East.Value);
                latBox.West = Math.Min(coordinate.Longitude + 1000, latBox.West.Value);
                latBox.North = Math.Max(coordinate.Latitude + 1000, latBox.North.Value);
                latBox.South = Math.Min(coordinate.Latitude + 1000, latBox.South.Value);
            }
            latBox.East -= 1000;
            latBox.West -= 1000;
            latBox.North -= 1000;
            latBox.South -= 1000;
            return latBox;
        }

        /// <summary>
        /// The image is looked up in this order: inside the archive for KMZ files, as an absolute
        /// file URI, relative to the KML's folder, and finally over HTTP.
        /// </summary>
        private static BitmapSource loadKMLImage(string kmlFilename, GroundOverlay overlay)
        {
            if (string.IsNullOrEmpty(kmlFilename))
                throw new ArgumentException("'kmlFilename' cannot be null or empty.", nameof(kmlFilename));
            if (overlay == null)
                throw new ArgumentNullException(nameof(overlay));

            if (IsKMZ(kmlFilename))
            {
                using (var compressedKml = ZipFile.Read(kmlFilename))
                {
                    // For archives the entry name must equal the Href text exactly, case included;
                    // if it is absent the method throws without trying a local file or the web.
                    var overlayEntry =
                        compressedKml.Entries.FirstOrDefault(e => e.FileName == overlay.Icon.Href.ToString());
                    if (overlayEntry == null)
                        throw new FileNotFoundException(_("Unable to find the file {0} specified in the KMZ.", overlay.Icon.Href) + Environment.NewLine + _("Please check your file."));
                    using (var s = overlayEntry.OpenReader())
                    {
                        // The entry is copied into memory and decoded with OnLoad, so the bitmap
                        // does not depend on the zip stream after it is closed.
                        var ms = new MemoryStream();
                        s.CopyTo(ms);
                        ms.Position = 0;
                        return BitmapFrame.Create(ms, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                    }
                }
            }

            // A relative Href is resolved against the full path of the folder holding the KML
            // file.
            var localImagePath = Path.Combine(Path.GetFullPath(Path.GetDirectoryName(kmlFilename)), overlay.Icon.Href.ToString());
            if (overlay.Icon.Href.IsAbsoluteUri && File.Exists(overlay.Icon.Href.LocalPath))
            {
                return new BitmapImage(overlay.Icon.Href);
            }
            else if (File.Exists(localImagePath))
            {
                return new BitmapImage(new Uri(localImagePath));
            }
            try
            {
                // Not a local file path, request the image over the internet
                using (var client = new HttpClient())
                {
                    // The download blocks the calling thread until the stream is returned.
                    var req = client.GetStreamAsync(overlay.Icon.Href);
                    req.Wait();
                    return BitmapFrame.Create(req.Result, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a bad URI or a network error, is reported to telemetry
                // and rethrown as FileNotFoundException, naming the Href.
                Telemetry.TrackException(ex);
                throw new FileNotFoundException(_("Unable to load one of the images referenced in the KML({0}).{1} Does this file exist?",
                    overlay.Icon.Href, Environment.NewLine));
            }
        }

        #endregion Private Methods

        /// <summary>
        /// The copy shares the same Bitmap instance and does not carry the testing point lists.
        /// </summary>
        public override GeoImage Clone()
        {
            return new KMLImage
            {
                Name = Name,
                UtmNS = UtmNS,
                UtmZone = UtmZone,
                Bitmap = Bitmap,
                Extent = Extent
            };
        }
    }
}
