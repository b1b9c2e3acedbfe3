/*
 * Reads a LandXML file once into in-memory TIN surfaces and tracks the overall bounds of their
 * points, reprojecting each point into a WGS84 UTM zone when a source projection is given. It then
 * turns the surfaces into elevation rasters and their additive boundaries into boundary layers.
 * slurpInLandXmlAndUpdateExtents does the single parse. GetUtmZone, produceGrids and
 * produceIndidentals each trigger that parse on first use, then share the parsed _surfaces, the
 * min/max bounds, the chosen projection and the inherited UTM fields. The zone is fixed by the
 * first point read, unless GetElevations is given a different target zone, which clears that state
 * so the file is parsed again. getExtent snaps the bounds outward to the pixel grid, and
 * produceGrids rasterises each face onto a grid over that extent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Xml;
using DotSpatialHelpers;
using ControlGradeDesign.HelperCode;
using ControlGradeDesign.HelperCode.LandXML;
using CommonLib.HelperCode;
using CommonLib.HelperCode.IO;
using ControlLayerManagement.Models;
using DotSpatial.Projections;
using DotSpatial.Projections.Transforms;
using MapLib;
using Microsoft.Win32;
using VectorStructures.Boundaries;
using Shapes2DHelper;
using CommonLib;

namespace ControlGradeDesign.HelperCode
{
    /// <summary>
    /// An instance holds the data of one file: parsed surfaces, bounds and _hasRead persist between
    /// calls, and later reads ignore the filename passed in, so another file needs a new instance.
    /// </summary>
    public class LandXmlSurfacesReader : ElevationsReader
    {
        /// <summary>
        /// Once true, every reading path reuses the parsed surfaces instead of opening the file
        /// again.
        /// </summary>
        private bool _hasRead;

        /// <summary>
        /// Shared across all surfaces of the file, so only the very first P element decides
        /// _ourProjection and, when no zone is known yet, the UTM zone.
        /// </summary>
        private bool _isFirstPoint = true;

        /// <summary>
        /// True only when all four bounds fit longitude and latitude ranges; before any point is
        /// read the MaxValue/MinValue sentinels make it false. Small local coordinates, such as a
        /// site spanning 10 to 80 on both axes, also count as lon/lat.
        /// </summary>
        private bool _isLonLat
        {
            get { return (_xMin >= -180 && _xMin <= 180 && _xMax >= -180 && _xMax <= 180 && _yMin >= -90 && _yMin <= 90 && _yMax >= -90 && _yMax <= 90); }
        }
        /// <summary>
        /// Starting at -1 means the first getExtent call never matches the pixel size, so it always
        /// computes the extent.
        /// </summary>
        public double CellWidth { get; private set; } = -1.0;
        public double CellHeight { get; private set; } = -1.0;
        public double ExtentAreaM2 { get { return Extent.Width * Extent.Height; } }

        private readonly List<Surface> _surfaces = new List<Surface>();
        /// <summary>
        /// Pixel-snapped bounds of every point read, in whatever coordinates the points were stored
        /// in; Rect.Empty until getExtent runs.
        /// </summary>
        public Rect Extent = Rect.Empty;

        /// <summary>
        /// Sentinels chosen so that the first point sets both the minimum and the maximum of each
        /// axis.
        /// </summary>
        private double _xMin = Double.MaxValue, _xMax = Double.MinValue, _yMin = Double.MaxValue, _yMax = Double.MinValue;
        /// <summary>
        /// Projection the points are converted into; set from the first point read and used again
        /// for boundary paths.
        /// </summary>
        private ProjectionInfo _ourProjection;
        /// <summary>
        /// Vertical units of the file. P elevations are multiplied by the matching scale to meters;
        /// PntList Z values are not scaled.
        /// </summary>
        public InteropLengthUnits ElevationUnits { get; set; } = InteropLengthUnits.Meters;
        /// <summary>
        /// Counts every boundary processed by this instance across all surfaces, giving default
        /// names such as "Boundary 2".
        /// </summary>
        private int _boundaryCount;

        #region Helpers
        /// <summary>
        /// Returns a memory stream positioned at its start that holds s, encoded with
        /// StreamWriter's default UTF-8. The writer is flushed but not disposed, since disposing it
        /// would close the stream; the caller owns the stream.
        /// </summary>
        public static Stream GenerateStreamFromString(string s)
        {
            var stream = new MemoryStream();
            var writer = new StreamWriter(stream);
            writer.Write(s);
            writer.Flush();
            stream.Position = 0;
            return stream;
        }
        /// <summary>
        /// Looks for an EPSG code in the file's first 200 lines only, so a CoordinateSystem element
        /// further down is not found. Returns null when no code is found or the file is missing.
        /// </summary>
        internal static ProjectionInfo PreviewProjection(string filename)
        {
            ProjectionInfo proj = null;
            try
            {
                const int LinesToRead = 200;

                // The returned text is parsed rather than the file, so a cut-off document can
                // throw XmlException, which is caught below and gives null. A code that has
                // already been found breaks out of the loop before more input is read.
                var first200 = FileIoHelpers.ReadFirstNLinesFromTextFile(filename, LinesToRead, out string bytes);

                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(bytes)))
                {
                    using (var reader = XmlReader.Create(stream))
                    {
                        // The first CoordinateSystem element with an integer epsgCode wins.
                        // Elements whose code is missing or not an integer are passed over, and
                        // the search continues.
                        while (reader.Read())
                        {
                            if (reader.NodeType == XmlNodeType.Element && reader.Name == "CoordinateSystem")
                            {
                                try
                                {
                                    var coordSys = reader.GetAttribute("epsgCode");
                                    if (coordSys != null)
                                    {
                                        if (int.TryParse(coordSys, NumberStyles.Integer, CultureInfo.InvariantCulture, out var epsgCode))
                                        {
                                            proj = ProjectionInfo.FromEpsgCode(epsgCode);
                                            break;
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    // A failing EPSG lookup is recorded, and scanning goes on with
                                    // later elements.
                                    Telemetry.TrackException(e);
                                }
                            }
                        }
                    }
                }

                if (proj == null)
                {
                    // Reached only when parsing ended without an exception and without a code; the
                    // preview text is sent with the event.
                    Telemetry.TrackFeature("LandXML", "Import", "Preview", "Find Coordinate System", "Preview", bytes ?? string.Empty, "Result", first200 ?? string.Empty);
                }
            }
            catch (XmlException) { }
            catch (FileNotFoundException) { }
            return proj;
        }
        #endregion Helpers
        /// <summary>
        /// Returns the cached span once a zone is known, setting the outputs first. Otherwise it
        /// parses the file with pixel size 2 using existingProjection and reports the zone that
        /// reading chose; for a lon/lat extent the zone is taken from the whole extent instead.
        /// </summary>
        public override int GetUtmZone(string filename, out int utmZone, out string utmNs, ProjectionInfo existingProjection = null)
        {
            utmZone = _utmZone;
            utmNs = _utmZoneNs;

            // exit early if we've already detected our UTM.
            if (_utmDetected)
            {
                return _utmZonesSpan;
            }

            // After the single parse, if the given projection is UTM, the extent centre is
            // converted to lon/lat using that zone and hemisphere letter, and the zone containing
            // the centre is compared with the given one. A mismatch only shows a warning, and
            // reading continues.
            if (!_hasRead) { slurpInLandXmlAndUpdateExtents(filename, 2.0, ElevationUnits, existingProjection); utmZone = _utmZone; utmNs = _utmZoneNs; if (existingProjection?.Transform is UniversalTransverseMercator) { var center = new Point(Extent.X + Extent.Width / 2, Extent.Y + Extent.Height / 2); var zone = existingProjection.Zone; var actualZone = CoordsConvert.GetUtmZone(CoordsConvert.ConvertUtmToLl(center, zone + (existingProjection.IsSouth ? "S" : "N"))); if (actualZone != existingProjection.Zone) { var cZone = string.Format("{0}{1}", existingProjection.Zone, existingProjection.IsSouth ? "S" : "N"); MessageBox.Show("You have imported in Zone " + cZone + ". However, the eastings indicate that this data is actually positioned outside of this zone. This might be fine, or it may not be. Check to see that the data is appropriately positioned.", "UTM Abnormality"); } } }

            // use of utm is forced. Output matches input
            if (_isLonLat)
            {
                _utmZonesSpan = ImportUtility.GetLonLatUtmZone(Extent, out utmZone, out utmNs);
                _utmZone = utmZone;
                _utmZoneNs = utmNs;
                _utmDetected = true;
            }
            return _utmZonesSpan;
        }

        #region Read Landxml

        /// <summary>
        /// Parses every Surface element once and throws FileFormatException if no surface is valid.
        /// The extent is then rebuilt for pixelSize on every call, even when the file was already
        /// read, and a lon/lat extent with no known zone gets its zone from the extent.
        /// </summary>
        private void slurpInLandXmlAndUpdateExtents(string filename, double pixelSize, InteropLengthUnits zUnits, ProjectionInfo existingProjection = null)
        {
            if (!_hasRead)
            {
                // Marked before parsing, so if parsing throws, later calls do not parse the file
                // again.
                _hasRead = true;
                using (var reads = XmlReader.Create(new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read)))
                {
                    var scale = CommonLib.HelperCode.Units.LengthScaleMeters(zUnits);
                    while (reads.Read())
                    {
                        if (reads.NodeType == XmlNodeType.Element && reads.Name == @"Surface")
                        {
                            _surfaces.Add(processSurface(reads, existingProjection, scale));
                        }
                    }
                }
                if (!_surfaces.Any(s => s.Valid)) { throw new FileFormatException("No valid data found in \"" + Path.GetFileName(filename) + "\".\n\nLandXML files can contain many different data types and do not always contain surfaces or boundaries. Check the filename to ensure that this is the correct file.\n\nYou may need to check with your provider too. If you are sure this file contains that you want to import other features, please send it to us so we can help."); }
            }
            // Clearing Extent forces getExtent to recompute even when pixelSize equals CellWidth.
            Extent = Rect.Empty;
            getExtent(pixelSize);

            CellWidth = pixelSize;
            CellHeight = pixelSize;

            if (_isLonLat && !_utmDetected)
            {
                int utmZone;
                string utmNs;
                _utmZonesSpan = ImportUtility.GetLonLatUtmZone(Extent, out utmZone, out utmNs);
                _utmZone = utmZone;
                _utmZoneNs = utmNs;
                _utmDetected = true;
            }
        }

        /// <summary>
        /// Builds one Surface from a reader positioned on a Surface element, consuming input up to
        /// its end tag. Points are keyed by their 1-based id minus one, and face indices are
        /// shifted the same way, so faces can look points up directly.
        /// </summary>
        private Surface processSurface(XmlReader reads, ProjectionInfo existingProjection, double zSourceToMeters)
        {
            string name;
            var description = string.Empty;
            var stateStr = string.Empty;
            if (reads.HasAttributes)
            {
                name = reads.GetAttribute("name");
                description = reads.GetAttribute("desc");
                stateStr = reads.GetAttribute("state");
            }
            else
            {
                // Used only when the element has no attributes at all; with two surfaces already
                // read this gives "LandXML Surf 3". If attributes exist but name does not, the
                // name is null.
                name = string.Format("LandXML Surf {0}", _surfaces.Count + 1);
            }

            var points = new Dictionary<int, XYZPoint>();
            var faces = new List<int[]>();

            var surf = new Surface
            {
                Name = name,
                Description = description,
                Points = points,
                Faces = faces,
                State = ((stateStr == "proposed") ? StateType.Proposed : StateType.Existing)
            };
            // The state is decided here: a case-insensitive match of the state attribute to a
            // StateType name, otherwise None (also when the attribute is missing). This replaces
            // the value set in the initializer.
            if (!Enum.TryParse(stateStr, true, out surf.State))
            {
                surf.State = StateType.None;
            }

            // Stops at the matching end tag. Boundary elements are consumed up to their own end
            // tag by processBoundary, so their contents never reach this loop.
            while (reads.Read() && !(reads.Name == "Surface" && reads.NodeType == XmlNodeType.EndElement))
            {
                if (reads.NodeType == XmlNodeType.Element)
                {
                    if (reads.Name == @"Boundary")
                    {
                        surf.Boundaries.Add(processBoundary(reads));
                    }
                    else if (reads.Name == @"P")
                    {
                        var pointId = int.Parse(reads.GetAttribute("id"), NumberStyles.Integer, CultureInfo.InvariantCulture); // pointId attribute
                        var xyz = reads.ReadString().Split(' '); // xyz text of the point
                        // LandXML lists a point as northing, easting, elevation, so the second
                        // token is the X coordinate. Tokens must be separated by single spaces,
                        // since Split(' ') keeps empty tokens and double.Parse rejects them.
                        var easting = double.Parse(xyz[1], CultureInfo.InvariantCulture);
                        var northing = double.Parse(xyz[0], CultureInfo.InvariantCulture);
                        // Elevation is converted to meters before any reprojection.
                        var elevation = double.Parse(xyz[2], CultureInfo.InvariantCulture) * zSourceToMeters;
                        if (_isFirstPoint)
                        {
                            _isFirstPoint = false;
                            // A zone already fixed by GetElevations or by an earlier read is used
                            // as is; otherwise the zone comes from where this first point lies.
                            if (_utmDetected)
                            {
                                var projection = $"WGS1984UTMZone{_utmZone}{_utmZoneNs}";
                                _ourProjection = KnownCoordinateSystems.Projected.UtmWgs1984.GetProjection(projection);
                            }
                            else
                            {
                                _ourProjection = KnownCoordinateSystems.Geographic.World.WGS1984;

                                // locate the first point geographically to pick the UTM zone
                                var lonLat = DotSpatialReprojectHelpers.Reproject(easting, northing, elevation, existingProjection, _ourProjection);
                                var lon = lonLat.Item1;
                                var lat = lonLat.Item2;
                                var zone = CoordsConvert.GetUtmZone(lat, lon);
                                _utmZone = zone;
                                // Latitude 0 counts as north.
                                _utmZoneNs = lat >= 0 ? "N" : "S";
                                _utmDetected = true;
                                var projection = $@"WGS1984UTMZone{_utmZone}{_utmZoneNs}";
                                _ourProjection = KnownCoordinateSystems.Projected.UtmWgs1984.GetProjection(projection);
                            }
                        }

                        // Reprojects only when both projections are known and differ. With no
                        // source projection, coordinates and bounds stay in file units.
                        if (_ourProjection != null && existingProjection != null && existingProjection != _ourProjection)
                        {
                            var dest = DotSpatialReprojectHelpers.Reproject(easting, northing, elevation, existingProjection, _ourProjection);
                            easting = dest.Item1;
                            northing = dest.Item2;
                            elevation = dest.Item3;
                        }

                        // The bounds grow from the stored coordinates, so the extent is in the
                        // target projection whenever reprojection happened.
                        if (easting < _xMin) { _xMin = easting; }
                        if (northing < _yMin) { _yMin = northing; }
                        if (easting > _xMax) { _xMax = easting; }
                        if (northing > _yMax) { _yMax = northing; }

                        // Dictionary.Add throws on a repeated point id, which ends the read.
                        points.Add(pointId - 1, new XYZPoint(easting, northing, elevation));
                    }
                    else if (reads.Name == @"F")
                    {
                        // do not load edge faces
                        var edgeText = reads.GetAttribute("i");
                        if (edgeText == null || !edgeText.Equals("1", StringComparison.Ordinal))
                        {
                            // Face indices are shifted to 0-based like the point keys; the
                            // gridding step expects three or four ids per face.
                            var points2 = reads.ReadString().Split(' ').Select(s => int.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture) - 1).ToArray();
                            faces.Add(points2);
                        }
                    }
                }
            }
            return surf;
        }

        /// <summary>
        /// Parses one Boundary element up to its end tag. An edgeTrim or state value that is
        /// missing or cannot be parsed falls back to false or None.
        /// </summary>
        private Boundary processBoundary(XmlReader reads)
        {
            _boundaryCount++;
            if (!bool.TryParse(reads.GetAttribute("edgeTrim"), out var edgeTrim))
            {
                edgeTrim = false;
            }
            if (!Enum.TryParse(reads.GetAttribute("state"), true, out StateType state))
            {
                state = StateType.None;
            }

            var boundary = new Boundary
            {
                Name = reads.GetAttribute("name") ?? string.Format("Boundary {0}", _boundaryCount),
                Description = reads.GetAttribute("desc"),
                EdgeTrim = edgeTrim,
                State = state,
            };
            while (reads.Read() && !(reads.Name == "Boundary" && reads.NodeType == XmlNodeType.EndElement))
            {
                if (reads.NodeType != XmlNodeType.Element) continue;

                if (reads.Name == @"PntList3D")
                {
                    var pts = reads.ReadString().Split(' ');
                    // Trailing tokens that do not form a full triple are dropped: 7 tokens give
                    // end 6 and two points. Coordinates keep file order and units, with no scaling
                    // or reprojection here.
                    var end = pts.Length / 3 * 3;
                    for (var i = 0; i < end; i += 3)
                    {
                        boundary.Path.Add(new XYZPoint(double.Parse(pts[i], CultureInfo.InvariantCulture),
                                                       double.Parse(pts[i + 1], CultureInfo.InvariantCulture),
                                                       double.Parse(pts[i + 2], CultureInfo.InvariantCulture)));
                    }
                }
                else if (reads.Name == @"PntList2D")
                {
                    var pts = reads.ReadString().Split(' ');
                    // The same rule for pairs: 5 tokens give end 4, so two points are added, each
                    // at elevation 0.
                    var end = pts.Length / 2 * 2;
                    for (var i = 0; i < end; i += 2)
                    {
                        boundary.Path.Add(new XYZPoint(double.Parse(pts[i], CultureInfo.InvariantCulture),
                                                       double.Parse(pts[i + 1], CultureInfo.InvariantCulture),
                                                       0));
                    }
                }
            }
            return boundary;
        }

        #endregion Read Landxml

        /// <summary>
        /// Gets the elevations.
        /// </summary>
        /// <param name="path">File to read</param>
        /// <param name="utmZone">UTM zone of the file (output)</param>
        /// <param name="utmNs">UTM north/southern hemi of the file (output)</param>
        /// <param name="progressCallback">Progress callback to the Master window for an updating background progress bar</param>
        /// <param name="pixelSize">User controlled grid size in meters</param>
        /// <returns>Always null for this reader.</returns>
        public override List<LayerVariables> GetElevations(string path, int utmZone = -1, string utmNs = null, System.ComponentModel.ProgressChangedEventHandler progressCallback = null, double pixelSize = 2)
        {
            return null;
        }

        /// <summary>
        /// Gets the elevations.
        /// </summary>
        /// <param name="path">File to read</param>
        /// <param name="projection">The projection this data comes to us in</param>
        /// <param name="targetUtmZone">UTM zone of our local project, arbitrarily chosen (output)</param>
        /// <param name="targetUtmNs">North or South hemisphere of our local project, arbitrarily chosen (output)</param>
        /// <param name="progressCallback">Progress callback to the Master window for an updating background progress bar</param>
        /// <param name="pixelSize">User controlled grid size in meters</param>
        /// <returns>LayerVariables List, containing MapLib.RasterStore Elevations.</returns>
        public override List<LayerVariables> GetElevations(string path, ProjectionInfo projection, int targetUtmZone = -1, string targetUtmNs = null, System.ComponentModel.ProgressChangedEventHandler progressCallback = null, double pixelSize = 2)
        {
            // Before any read, the bounds are sentinels, so this only fires when an earlier call
            // has already parsed lon/lat data.
            if (_isLonLat) { throw new Exception("This data seems to be Lat/Lon. It must be in UTM.\nTell your dealer you need it to be in LL and we will fix..."); }

            // A given target zone is the zone to read into, so a file that GetUtmZone read in its
            // own zone is read again in the target zone.
            if (projection != null && CoordsConvert.IsUtmZone(targetUtmZone) && (targetUtmZone != _utmZone || targetUtmNs != _utmZoneNs))
            {
                // Keeping _utmDetected true makes the next parse's first point use this zone
                // directly, instead of locating its own.
                _utmZone = targetUtmZone;
                _utmZoneNs = targetUtmNs;
                _utmDetected = true;
                _hasRead = false;
                _isFirstPoint = true;
                _surfaces.Clear();
                _xMin = _yMin = Double.MaxValue;
                _xMax = _yMax = Double.MinValue;
            }

            var retList = new List<LayerVariables>();
            // produceGrids parses the file if needed, fills the grids and returns the full surface
            // list.
            var surfList = produceGrids(path, projection, pixelSize);
            CellWidth = pixelSize;
            CellHeight = pixelSize;
            foreach (var surface in surfList)
            {
                // Every raster gets the same snapped Extent, since all grids are built over one
                // rectangle.
                var raster = new RasterStoreFast { Envelope = Extent };

                raster.SetGrid(surface.OutGrid);

                if (!_isLonLat)
                {
                    // The zone stamped on the raster is the requested target, not the zone the
                    // reader detected.
                    raster.UTMZone = targetUtmZone;
                    raster.UTMNS = targetUtmNs;
                }

                RasterStore realRaster = raster;

                // A raster whose cells are finer than the requested pixel size is resampled to
                // CellWidth.
                if (raster.CellWidth < CellWidth || raster.CellHeight < CellHeight)
                {
                    realRaster = RasterMorphs.ResampleRasterStore(raster, CellWidth);
                }

                var elevRet = new ElevationLayerVariables(realRaster)
                {
                    DisplayName = surface.Name,
                    SourceFile = path,
                    DataUnits = @"METERS",
                    SurfaceType = surface.StateToType
                };
                retList.Add(elevRet);
            }

            return retList;
        }

        /// <summary>
        /// The surfaces, followed by the boundary layers of their additive boundaries.
        /// </summary>
        public override List<LayerVariables> ReadElevationsAndOtherStuffIntoLayers(string path, SerializableGridLayer.GridStringFormats floatingPointPrecision, int utmZone, string utmNs, ProjectionInfo projection, double pixelSize, System.ComponentModel.ProgressChangedEventHandler progressCallback, System.Threading.CancellationToken cancellationToken)
        {
            // If the base call returns null, no boundary layers are added and null is returned.
            var layers = base.ReadElevationsAndOtherStuffIntoLayers(path, floatingPointPrecision, utmZone, utmNs, projection, pixelSize, progressCallback, cancellationToken);
            layers?.AddRange(produceIndidentals(path, projection, pixelSize));
            return layers;
        }

        /// <summary>
        /// Builds layers from the additive boundaries of valid surfaces; a surface with none adds
        /// nothing. Boundary paths get the same axis swap and reprojection as the points, so they
        /// line up with the grids.
        /// </summary>
        public List<LayerVariables> produceIndidentals(string filename, ProjectionInfo existingProjection, double pixelSize = 2)
        {
            var retList = new List<LayerVariables>();
            if (!_hasRead) { slurpInLandXmlAndUpdateExtents(filename, pixelSize, ElevationUnits, existingProjection); }
            getExtent(pixelSize);
            // Stays null until a surface with more than one boundary is met. The answer then
            // applies to every later surface, while surfaces handled earlier were combined.
            bool? useMultiBoundaries = null;
            // Boundaries go into the projection that the surfaces' points were read into.
            var reproject = _ourProjection != null && existingProjection != null && existingProjection != _ourProjection;
            foreach (var surface in _surfaces.Where(s => s.Valid))
            {
                var hasBnds = surface.Boundaries.Any(b => b.ValidAdditive);
                if (!hasBnds) continue;

                var baseName = surface.Name + " boundary";

                // One empty list shared by every shape of this surface.
                var innerRings = new List<List<System.Windows.Point>>();
                var shapes = new List<SingleBoundary>();
                foreach (var boundary in surface.Boundaries.Where(b => b.ValidAdditive))
                {
                    var singleBoundary = new SingleBoundary
                    {
                        UtmNs = _utmZoneNs,
                        UtmZone = _utmZone,
                        Boundary = boundary.Path.Select(p => reproject ? DotSpatialReprojectHelpers.Reproject(p.Y, p.X, p.Z, existingProjection, _ourProjection) : (p.Y, p.X, p.Z))
                                                .Select(p => new System.Windows.Point(p.Item1, p.Item2)).ToList(),
                        InnerRings = innerRings
                    };
                    shapes.Add(singleBoundary);
                }
                if (shapes.Count > 1 && useMultiBoundaries == null)
                {
                    var result = MessageBox.Show(
                        "There are multiple boundaries in your LandXml. Would you like to create a separate layer for each one? (If you press 'No' all polygons will be combined in a single layer).",
                        "Import LandXml",
                        MessageBoxButton.YesNo, MessageBoxImage.Question);
                    useMultiBoundaries = result == MessageBoxResult.Yes;
                }

                // Separate layers are numbered from 1 within each surface, giving names such as
                // "Ground boundary1" and "Ground boundary2".
                if (useMultiBoundaries != null && useMultiBoundaries.Value == true)
                {
                    var boundaryNumber = 1;
                    foreach (var shape in shapes)
                    {
                        var multiBoundary = new MultiBoundary
                        {
                            UtmNs = _utmZoneNs,
                            UtmZone = _utmZone,
                            Boundaries = new List<SingleBoundary> { shape }
                        };
                        var newBoundaryLayer = new BoundaryLayerVariables(true, 100, multiBoundary)
                        {
                            Name = baseName + boundaryNumber,
                            DisplayName = baseName + boundaryNumber
                        };
                        retList.Add(newBoundaryLayer);
                        boundaryNumber++;
                    }
                }
                else
                {
                    // Also taken when there is a single boundary, so such a surface gets one
                    // unnumbered layer.
                    var multiBoundary = new MultiBoundary
                    {
                        UtmNs = _utmZoneNs,
                        UtmZone = _utmZone,
                        Boundaries = shapes
                    };
                    var newBoundaryLayer = new BoundaryLayerVariables(true, 100, multiBoundary)
                    {
                        Name = baseName,
                        DisplayName = baseName
                    };

                    retList.Add(newBoundaryLayer);
                }
            }
            return retList;
        }

        /// <summary>
        /// Rasterises every valid surface onto its own grid over the shared extent and returns the
        /// whole surface list. Throws when no surface is valid.
        /// </summary>
        private List<Surface> produceGrids(string filename, ProjectionInfo existingProjection, double pixelSize = 2)
        {
            if (!_hasRead) { slurpInLandXmlAndUpdateExtents(filename, pixelSize, ElevationUnits, existingProjection); }
            var rect = getExtent(pixelSize);

            if (_surfaces.Any(s => s.Valid))
            {
                // The rectangle is passed by reference and may be adjusted while the grid is set
                // up. Extent follows any change, so later grid lookups use the same rectangle.
                var newGrid = GridHelpers.InitializeGridBasedonEnvelope(ref rect, double.MaxValue, pixelSize);
                if (rect != Extent) { Extent = rect; }

                if (existingProjection != null)
                {
                    var projection = $"WGS1984UTMZone{_utmZone}{_utmZoneNs}";
                    var dotspatialProjection = KnownCoordinateSystems.Projected.UtmWgs1984.GetProjection(projection);
                }

                foreach (var surface in _surfaces)
                {
                    if (!surface.Valid) continue;

                    // A fresh grid for each surface, so surfaces never write into each other's
                    // cells.
                    newGrid = GridHelpers.InitializeGridBasedonEnvelope(ref rect, double.MaxValue, pixelSize);
                    surface.OutGrid = newGrid;

                    foreach (var face in surface.Faces)
                    {
                        // A face id with no matching point makes the dictionary indexer throw
                        // KeyNotFoundException; a face needs at least three ids.
                        var fp = face.Select(p => surface.Points[p]).ToArray();
                        var tmpPoly = new List<Point>
                        {
                            fp[0].ToPoint(),
                            fp[1].ToPoint(),
                            fp[2].ToPoint()
                        };
                        {
                            // Each sample point inside the triangle, spaced by pixelSize, gets the
                            // height of the plane through the three vertices. A cell shared by
                            // neighbouring faces keeps the value of the last face drawn.
                            foreach (var p in PolygonMath.GetPointsWithinPolygonByScanLineOblique(tmpPoly, pixelSize))
                            {
                                var elevation = PlaneHelpers.ValueOn3PointPlaneByNormal(p, tmpPoly[0], tmpPoly[1], tmpPoly[2], fp[0].Z, fp[1].Z, fp[2].Z);
                                var gridLocation = GridHelpers.GetGridLocation(Extent, newGrid, p);
                                newGrid[gridLocation.X, gridLocation.Y] = elevation;
                            }
                        }

                        // A quad is split along its 0-2 diagonal into a second triangle 0-2-3; ids
                        // past the fourth are not drawn.
                        if (fp.Length > 3)
                        {
                            tmpPoly = new List<Point>
                            {
                                fp[0].ToPoint(),
                                fp[2].ToPoint(),
                                fp[3].ToPoint()
                            };
                            {
                                {
                                    foreach (var p in PolygonMath.GetPointsWithinPolygonByScanLineOblique(tmpPoly, pixelSize))
                                    {
                                        var elevation = PlaneHelpers.ValueOn3PointPlaneByNormal(p, tmpPoly[0], tmpPoly[1], tmpPoly[2], fp[0].Z, fp[2].Z, fp[3].Z);
                                        var gridLocation = GridHelpers.GetGridLocation(Extent, newGrid, p);
                                        newGrid[gridLocation.X, gridLocation.Y] = elevation;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                throw new Exception("LandXML files can contain many different data types and do not always contain surfaces. Check the filename to ensure that this is the correct file.");
            }
            CellWidth = pixelSize;
            CellHeight = pixelSize;
            // Lon/lat bounds with no zone yet get their zone from the whole extent, as in the
            // parse step.
            if (_isLonLat && !_utmDetected)
            {
                _utmZonesSpan = ImportUtility.GetLonLatUtmZone(Extent, out _utmZone, out _utmZoneNs);
                _utmDetected = true;
            }
            return _surfaces;
        }

        /// <summary>
        /// Snaps the bounds outward to multiples of pixelSize. For example, x from 1003.7 to 1010.1
        /// with pixel 2 gives X = floor(501.85)*2 = 1002 and right edge ceil(505.05)*2 = 1012, so
        /// Width is 10.
        /// </summary>
        private Rect getExtent(double pixelSize)
        {
            // Recomputed only for a new pixel size or an empty extent; otherwise the cached
            // rectangle is returned. This is why the parse step clears Extent after the bounds
            // change.
            if (pixelSize != CellWidth || Extent == Rect.Empty)
            {
                var newTileExtents = new Rect
                {
                    X = Math.Floor(_xMin / pixelSize) * pixelSize,
                    Y = Math.Floor(_yMin / pixelSize) * pixelSize
                };
                newTileExtents.Width = Math.Ceiling(_xMax / pixelSize) * pixelSize - newTileExtents.X;
                newTileExtents.Height = Math.Ceiling(_yMax / pixelSize) * pixelSize - newTileExtents.Y;
                Extent = newTileExtents;
            }
            return Extent;
        }
    }
}
