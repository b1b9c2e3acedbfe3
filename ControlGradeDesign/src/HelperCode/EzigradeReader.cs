/*
 * Reads a text survey file made of '#'-headed sections and turns it into map layers. Field rings
 * become region polygons, feature lines become polylines, code and description entries become
 * point labels, and the points and surface sections become existing and design elevation rasters.
 * LoadLayers drives one StreamReader through the file and hands each header line to a section
 * reader. That reader consumes lines up to the next line starting with '#' and shares a running
 * line number and anomaly list. Every coordinate passes through convertPoint, which fixes a UTM
 * zone on first use, either detected from the first point or supplied beforehand, and reprojects
 * into it. A #Points section must come before the #Surface section that uses it, because the
 * triangle reader looks up its vertex indexes in the dictionaries the points reader filled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using DotSpatial.Projections;
using DotSpatialHelpers;
using PointOverlay = ControlOverlays.Models.PointOverlay;
using PolylineOverlay = ControlOverlays.Models.PolylineOverlay;
using static Shapes2DHelper.LineSimplifier;
using static Shapes2DHelper.PolygonMath;
using static CommonLib.HelperCode.PlaneHelpers;
using static ControlLayerManagement.Models.GeometryLayerVariables;
using static MapLib.GridHelpers;
using Point = System.Windows.Point;
using PointLabel = ControlOverlays.Models.PointLabel;

namespace ControlGradeDesign.HelperCode
{
    /// <summary>
    /// Zone state (_utmZone, _utmZoneNs, _utmDetected) is not declared in this class and lives on
    /// the instance across calls. A zone detected in one load is therefore reused by the next,
    /// unless SetUtmZone or a valid target zone replaces it.
    /// </summary>
    public class EzigradeReader : ElevationsReader
    {
        /// <summary>
        /// Running bounding box of the triangle vertices one surface can actually use, later
        /// snapped outward to the pixel grid.
        /// </summary>
        private class reach
        {
            /// <summary>
            /// The four checks are independent, so the first call sets both the minimum and the
            /// maximum of each axis.
            /// </summary>
            public void encompass(double x, double y)
            {
                if (x < _minX)
                {
                    _minX = x;
                }
                if (x > _maxX)
                {
                    _maxX = x;
                }
                if (y < _minY)
                {
                    _minY = y;
                }
                if (y > _maxY)
                {
                    _maxY = y;
                }
            }

            /// <summary>
            /// A NaN pixel size means no rasters are wanted; 2 is used so an envelope can still be
            /// produced. If encompass was never called, the result is Rect.Empty.
            /// </summary>
            public Rect ToEnvelope(double pixelSize)
            {
                // Minimum above maximum only while the sentinels are untouched, that is, no point
                // was added.
                if (_minX > _maxX)
                {
                    return Rect.Empty;
                }
                if (double.IsNaN(pixelSize))
                {
                    pixelSize = 2;
                }
                Rect results = new Rect();
                // Edges snap outward to multiples of the pixel size. For example, with pixelSize 2
                // and x from 3.5 to 8.1: X = floor(1.75)*2 = 2 and Width = ceil(4.05)*2 - 2 = 8.
                // The envelope then spans 2 to 10, so every vertex lies inside whole pixels.
                results.X = Math.Floor(_minX / pixelSize) * pixelSize;
                results.Y = Math.Floor(_minY / pixelSize) * pixelSize;
                results.Width = Math.Ceiling(_maxX / pixelSize) * pixelSize - results.X;
                results.Height = Math.Ceiling(_maxY / pixelSize) * pixelSize - results.Y;
                return results;
            }

            /// <summary>
            /// Sentinels start inverted so the first encompass replaces them; ToEnvelope relies on
            /// this to recognise an empty box.
            /// </summary>
            private double _minX = double.MaxValue;
            private double _maxX = double.MinValue;
            private double _minY = double.MaxValue;
            private double _maxY = double.MinValue;
        }

        /// <summary>
        /// One vertex of one surface, in working-projection coordinates, with the single height
        /// that belongs to that surface.
        /// </summary>
        internal struct surfaceInfo
        {
            public Point Location;
            public double Height;

            public surfaceInfo(double x, double y, double height)
            {
                Location = new Point(x,y);
                Height = height;
            }
        }

        // Stop itemising anomalies beyond this number.
        private const long MAX_REPORTED_ANOMALIES = 3;
        /// <summary>
        /// Column separators. They are used with RemoveEmptyEntries, so runs such as ", " or
        /// several spaces count as one break.
        /// </summary>
        private readonly char[] _splitting_chars = new []{',','\t',' '};
        /// <summary>
        /// Projection of the file being read; set at the start of each LoadLayers.
        /// </summary>
        private ProjectionInfo _existingProjection;
        /// <summary>
        /// UTM projection that all coordinates are converted into. The first convertPoint of a load
        /// builds it, and every later point in that load reuses it.
        /// </summary>
        private ProjectionInfo _workingProjection;

        public override List<LayerVariables> GetElevations(string path, int utmZone = -1, string utmNs = null, 
            ProgressChangedEventHandler progressCallback = null, double pixelSize = 2)
        {
            // Without a projection, coordinates in this format cannot be placed, so this overload
            // always refuses.
            throw new Exception("Loading of an Ezigrade file requires selection of a projection.");
        }

        public override List<LayerVariables> GetElevations(string path, ProjectionInfo projection, 
            int targetUtmZone = -1, string targetUtmNs = null, ProgressChangedEventHandler progressCallback = null,  double pixelSize = 2)
        {
            // A valid caller-supplied target zone overrides detection, so convertPoint will not
            // infer the zone from the first point read, and rebuilds its working projection in
            // that zone even when GetUtmZone already fixed one in the file's own zone.
            if (targetUtmZone > 0 && (targetUtmNs == "N" || targetUtmNs == "S"))
            {
                _utmZone = targetUtmZone;
                _utmZoneNs = targetUtmNs;
                _utmDetected = true;
                _workingProjection = null;
            }
            // Point, region and polyline layers built by LoadLayers are dropped here; only rasters
            // from #Surface sections are returned.
            return LoadLayers(path, projection, pixelSize, progressCallback).Where(L => L is ElevationLayerVariables).ToList();
        }

        public override int GetUtmZone(string filename, out int utmZone, out string utmNs, 
            ProjectionInfo fileProjection = null)
        {
            // Detection happens as a side effect of converting the first coordinate. A load with a
            // NaN pixel size reads the file without building rasters, just to reach that point.
            if (!_utmDetected)
            {
                LoadLayers(filename, fileProjection, double.NaN, null);
            }
            // Still undetected means no coordinate was converted, which is reported as an empty
            // file.
            if (!_utmDetected)
            {
                throw new Exception("The file contains no points");
            }
            // The outputs give whichever zone is current, whether it was detected, set through
            // SetUtmZone or passed as a target to GetElevations.
            utmZone = _utmZone;
            utmNs = _utmZoneNs;
            return this._utmZonesSpan;
        }

        public void SetUtmZone(int utmZone, string utmNs)
        {
            _utmZone = utmZone;
            _utmZoneNs = utmNs;
            // Only zones 1 to 60 with "N" or "S" count as detected. Any other value is still
            // stored but turns detection off, so the next conversion overwrites the zone from the
            // first point it converts.
            _utmDetected = 0 < utmZone && utmZone <= 60 && (utmNs == "N" || utmNs == "S");
        }

        /// <summary>
        /// Collapses one section's problems into the shared anomaly list. Callers keep details for
        /// at most MAX_REPORTED_ANOMALIES lines. With 5 bad lines, the summary reports 5 issues but
        /// lists only the first three line numbers, and quotes the first reason and line.
        /// </summary>
        private static void summariseAnomalies(string sectionName, List<string> anomalies,
            long anomalyCount, List<long> anomalyLines, List<string> anomalyReasons, List<string> badLines)
        {
            if (anomalyCount > 0)
            {
                if (anomalyCount > MAX_REPORTED_ANOMALIES)
                {
                    anomalies.Add(
                        $"While reading \"{sectionName}\", {anomalyCount} issues detected, on lines {string.Join(", ", anomalyLines)},"
                        + $" e.g. {anomalyReasons[0]}: \"{badLines[0]}\".");
                }
                else
                {
                    // Here the count is at most three and equals the number of stored entries, so
                    // every index is in range.
                    for (int a = 0; a < anomalyCount; ++a)
                    {
                        long lineNumber = anomalyLines[a];
                        string lineContents = badLines[a];
                        string reason = anomalyReasons[a];
                        anomalies.Add(
                            $"In \"{sectionName}\" at line {lineNumber}, {reason}: \"{lineContents}\"");
                    }
                }
            }
        }

        /// <summary>
        /// Consumes a section body up to the next '#' line or end of file, keeping lineNumber in
        /// step and discarding the content.
        /// </summary>
        private void readInField(StreamReader reader, ref long lineNumber, string firstLine, ref List<string> anomalies)
        {
            // Peek leaves the next header unread, so the ReadLine at the end of LoadLayers' loop
            // picks it up as the next section.
            while (reader.Peek() != '#' && reader.Peek() != -1)
            {
                string line = reader.ReadLine().Trim();
                ++lineNumber;
            }
        }

        /// <summary>
        /// Planar conversion for feature and field points; a zero height is passed because only x
        /// and y are kept.
        /// </summary>
        private Point convertPoint2d(double x, double y)
        {
            double z = 0;
            convertPoint(ref x, ref y, ref z);
            return new Point(x,y);
        }

        /// <summary>
        /// Converts a coordinate in place from the file projection to the working UTM projection,
        /// building that projection on first use. The height goes through the same reprojection.
        /// </summary>
        private void convertPoint(ref double x, ref double y, ref double z)
        {
            if (_workingProjection == null)
            {
                // With no zone known, the first point converted decides it. It is reprojected to
                // WGS84 geographic coordinates, the zone is taken from that position, and the
                // hemisphere from the sign of the second coordinate.
                if (!_utmDetected)
                {
                    ProjectionInfo geographic = KnownCoordinateSystems.Geographic.World.WGS1984;
                    (double first, double second, double ignored) = DotSpatialReprojectHelpers.Reproject(x, y, z, _existingProjection, geographic);
                    _utmZone = CommonLib.HelperCode.CoordsConvert.GetUtmZone(new Point(first,second));
                    _utmZoneNs = second >= 0 ? "N" : "S";
                    _utmDetected = true;
                }
                // Zone 55 south, for example, gives the name "WGS1984UTMZone55S".
                string projName = "WGS1984UTMZone" + _utmZone + _utmZoneNs;
                _workingProjection = KnownCoordinateSystems.Projected.UtmWgs1984.GetProjection(projName);
            }
            // Reprojection is skipped when the two projections compare equal.
            if (_existingProjection != _workingProjection)
            {
                (x, y, z) = DotSpatialReprojectHelpers.Reproject(x, y, z, _existingProjection, _workingProjection);
            }
        }

        /// <summary>
        /// Stamps the current zone on the layer before adding, so the layer carries the zone in
        /// force at its latest addition.
        /// </summary>
        private void addPointLabel(PointOverlay layer, PointLabel label)
        {
            layer.UtmZone = _utmZone;
            layer.UtmNs = _utmZoneNs;
            layer.AddItem(label);
        }

        /// <summary>
        /// A null list is ignored. Otherwise the current zone is copied onto the layer before the
        /// labels are added.
        /// </summary>
        private void addPointLabels(PointOverlay layer, List<PointLabel> labels)
        {
            if (labels != null)
            {
                layer.UtmZone = _utmZone;
                layer.UtmNs = _utmZoneNs;
                foreach (PointLabel label in labels)
                {
                    layer.AddItem(label);
                }
            }
        }

        /// <summary>
        /// Reads the whole file section by section. Layers are returned in this order: polylines
        /// and rasters as their sections appear, then the point label layer if it has items, then
        /// the field region layers. A NaN pixel size skips raster building and the checks that each
        /// surface yields rasters.
        /// </summary>
        public List<LayerVariables> LoadLayers(string filename, ProjectionInfo fileProjection, 
            double pixelSize, ProgressChangedEventHandler progressCallback = null)
        {
            // Set before any read, because every section reader converts through these two fields.
            _existingProjection = fileProjection;
            // Cleared so the first point converted in this load rebuilds the working projection in
            // the detected or supplied zone.
            _workingProjection = null;
            List<LayerVariables> layers = new List<LayerVariables>();
            List<string> anomalies = new List<string>();
            using(FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
            using(StreamReader reader = new StreamReader(fs, true))
            {
                // One label layer per load collects the points of every #Code and #Description
                // section.
                PointOverlay pointLayer = new PointOverlay(){DisplayName = "Point Features"}; // may be added to layers.
                Dictionary<int, surfaceInfo> elevationPts = null;// also design ones given that this format assigns two heights to each point.
                Dictionary<int, surfaceInfo> designPts = null; // Only generated if pointsWithTwoHeights is found and needed for surface construction.
                ElevationLayerVariables elevationLayer = null;// only generated if at least one triangle entry is found.
                ElevationLayerVariables designLayer = null; // only generated if at least one triangle entry is found.
                List<RegionLayerVariables> fields = new List<RegionLayerVariables>();// this is named fields.
                // Counts the header just read. Section readers add one per line they consume, and
                // the outer loop adds one per line it reads itself.
                long lineNumber = 1;
                string readLine = reader.ReadLine();
                while (readLine != null)
                {
                    //There seems to be no way to find out what version file a given file is written in, since #Version header is
                    // set to 5 even for very old files.
                    if (readLine.Length > 0)
                    {
                        // Only header lines should arrive here, since every section reader stops
                        // just before the next '#' line.
                        if (readLine[0] != '#')
                        {
                            throw new Exception("Problem in reading Ezigrade file: Unsupported content/section");
                        }
                        long sectionFirstLine = lineNumber; // used for error reporting.
                        if (readLine.StartsWith("#Version", StringComparison.OrdinalIgnoreCase)
                            || readLine.StartsWith("#File", StringComparison.OrdinalIgnoreCase)
                            || readLine.StartsWith("#Date", StringComparison.OrdinalIgnoreCase)
                            || readLine.StartsWith("#Time", StringComparison.OrdinalIgnoreCase))
                        {
                            // Header lines are skipped.
                        }
                        else if (readLine.StartsWith("#Grid", StringComparison.OrdinalIgnoreCase))
                        {
                            // ignore grid info for now - not sure what this is/was used for anyway
                            while (reader.Peek() != '#' && reader.Peek() != -1)
                            {
                                // Lines are discarded, but lineNumber still advances so later
                                // anomaly reports point at the right lines.
                                readLine = reader.ReadLine().Trim();
                                ++lineNumber;
                            }
                        }
                        else if (readLine.StartsWith("#Field", StringComparison.OrdinalIgnoreCase))
                        {
                            // These appear to be closed, and since in Design process are going to be used as
                            // either boundary, or removal, we can treat them as polygons.
                            List<Point> field = readInFeature(reader, ref lineNumber, readLine, ref anomalies, true);
                            // Tolerance is in working-projection units, because points were
                            // converted while being read.
                            field = Shapes2DHelper.LineSimplifier.DouglasPeuckerReduction(field, 0.005);
                            // Rings are stored clockwise, so counter-clockwise input is reversed
                            // first.
                            if (!IsPolygonClockwise(field))
                            {
                                field.Reverse();
                            }
                            // Fewer than three points after simplification cannot form a polygon,
                            // so it is reported as an empty field.
                            if (field.Count > 2)
                            {
                                bool fieldFound = false;
                                // Each new ring is offered to the existing field layers in order.
                                // The first whose AddRegion accepts it absorbs it and gets ",
                                // etc." appended to its name once.
                                foreach (RegionLayerVariables existing in fields)
                                {
                                    fieldFound = existing.AddRegion(field);
                                    if (fieldFound)
                                    {
                                        // Used to add ", etc." to only 2nd part of Gilgai for example.
                                        if (!existing.DisplayName.EndsWith(", etc.", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            existing.DisplayName += ", etc.";
                                        }
                                        break;
                                    }
                                }
                                if (!fieldFound)
                                {
                                    // A ring that no layer accepted starts a new layer, named
                                    // after its header line and carrying the zone known at this
                                    // point.
                                    RegionLayerVariables layer = new RegionLayerVariables(){DisplayName = readLine, UtmZone = _utmZone, UtmNs = _utmZoneNs};
                                    layer.Initialize(field);
                                    fields.Add(layer);
                                }
                            }
                            else
                            {
                                anomalies.Add($"Empty field on line {sectionFirstLine}");
                            }
                        }
                        else if (readLine.StartsWith("#Feature", StringComparison.OrdinalIgnoreCase))
                        {
                            // These lines appear to always have two entries; but they are actually open polylines,
                            // not straight lines (otherwise the closing / feathering process in design would be trivial)
                            List<Point> feature = readInFeature(reader, ref lineNumber, readLine, ref anomalies);
                            feature = Shapes2DHelper.LineSimplifier.DouglasPeuckerReduction(feature, 0.005);
                            // A polyline needs two points. A single-point feature is dropped
                            // without a report, while an empty one is reported.
                            if (feature.Count > 1)
                            {
                                // Each feature becomes its own layer named after its header line;
                                // ConsolidateLinework can merge them later.
                                PolylineOverlay polyline = new PolylineOverlay()
                                {
                                    DisplayName =  readLine,
                                    UtmZone = _utmZone,
                                    UtmNs = _utmZoneNs,
                                    ShowDistances = false,
                                    ShowAngles = false,
                                    ShowSlopes = false,
                                    UseRealUnitWidth = false,
                                    Vertices = feature,
                                    LineColor = Colors.DarkKhaki,
                                    LineThickness = 2
                                };
                                layers.Add(polyline);
                            }
                            else if (feature.Count != 1)
                            {
                                anomalies.Add($"Empty feature on line {sectionFirstLine}");
                            }
                        }
                        else if (readLine.StartsWith("#Code", StringComparison.OrdinalIgnoreCase))
                        {
                            List<PointLabel> codes = readInPoints("Code", reader, ref lineNumber, readLine, ref anomalies, Colors.MediumOrchid);
                            addPointLabels(pointLayer, codes);
                        }
                        else if (readLine.StartsWith("#Description", StringComparison.OrdinalIgnoreCase))
                        {
                            List<PointLabel> descriptions = readInPoints("Description", reader, ref lineNumber, readLine, ref anomalies, Colors.Silver);
                            addPointLabels(pointLayer, descriptions);
                        }
                        else if (readLine.StartsWith("#Points", StringComparison.OrdinalIgnoreCase))
                        {
                            // Each #Points section replaces both dictionaries, so a #Surface
                            // section uses the points section read most recently before it.
                            readInPointsWithTwoHeights(reader, ref lineNumber, readLine, out elevationPts, out designPts, out List<PointLabel> labels,ref anomalies);
                        }
                        else if (readLine.StartsWith("#Surface", StringComparison.OrdinalIgnoreCase))
                        {
                            // Both outputs are reassigned for every surface section, so each
                            // section contributes its own rasters.
                            readTrianglesToRasters(reader, ref lineNumber, readLine, ref anomalies, pixelSize, elevationPts, designPts, out elevationLayer, out designLayer);
                            if (elevationLayer != null)
                            {
                                layers.Add(elevationLayer);
                            }
                            else if (!double.IsNaN(pixelSize) && designLayer == null)
                            {
                                // When rasters are wanted, each surface section must yield a
                                // design layer; the elevation layer is left out of exports made
                                // from a design surface alone, whose existing heights are null.
                                throw new Exception("Problem reading Ezigrade file: No elevation surface");
                            }
                            if (designLayer != null)
                            {
                                layers.Add(designLayer);
                            }
                            else if (!double.IsNaN(pixelSize))
                            {
                                throw new Exception("Problem reading Ezigrade file: No design surface");
                            }
                        }
                    }
                    // After a section reader returns, this reads the header it left unread. After
                    // a skipped header line, it reads the next line of the file.
                    readLine = reader.ReadLine();
                    ++lineNumber;
                }
                // An empty point layer is left out.
                if (pointLayer.Items.Any())
                {
                    layers.Add(pointLayer);
                }
                // Field layers always go after every other layer.
                layers.AddRange(fields);
            }
            return layers;
        }

        /// <summary>
        /// Merges every PolylineOverlay in the list into the first one found, which is renamed
        /// "Polylines" and placed last. Other layers keep their relative order. The first polyline
        /// object itself is modified, not replaced by a new one.
        /// </summary>
        public static List<LayerVariables> ConsolidateLinework(List<LayerVariables> layers)
        {
            List<LayerVariables> consolidated = new List<LayerVariables>();
            PolylineOverlay polylineLayer = null;
            foreach (LayerVariables layer in layers)
            {
                if (layer is PolylineOverlay polyline)
                {
                    if (polylineLayer == null)
                    {
                        polylineLayer = polyline;
                        polylineLayer.DisplayName = "Polylines";
                    }
                    else
                    {
                        // Later polylines are folded into the first and do not appear in the
                        // result on their own.
                        polylineLayer.AddPolylines(polyline);
                    }
                }
                else
                {
                    consolidated.Add(layer);
                }
            }
            if (polylineLayer != null)
            {
                consolidated.Add(polylineLayer);
            }
            return consolidated;
        }

        /// <summary>
        /// Reads a #Surface body of vertex-index triples. When a pixel size is given, it rasterises
        /// them twice: once with design heights and once with existing heights, each into its own
        /// grid. A triangle counts for a surface only if all three indexes are in that surface's
        /// dictionary. That is how points whose height was "null" fall out of one surface but not
        /// the other.
        /// </summary>
        private void readTrianglesToRasters(StreamReader reader, ref long lineNumber, string firstLine, ref List<string> anomalies,
            double pixelSize, Dictionary<int, surfaceInfo> elevationPts, 
            Dictionary<int, surfaceInfo> designPts, out ElevationLayerVariables elevation, out ElevationLayerVariables design)
        {
            // Cells that no triangle covers keep this value, and the rasters use it as their null
            // value.
            double nullValue = double.MaxValue;
            // NaN marks a read only for zone detection: triangles are not stored and no rasters
            // are built.
            bool  hasGridSize = !double.IsNaN(pixelSize);
            List<(int, int, int)> triangles = new List<(int, int, int)>();
            long anomalyCount = 0;
            List<long> anomalyLines = new List<long>();
            List<string> anomalyReasons = new List<string>();
            List<string> badLines = new List<string>();
            string info = firstLine;
            bool hadSurfaceinfo = false;
            while (reader.Peek() != '#' && reader.Peek() != -1)
            {
                // Trimmed, so leading spaces before "//" or data do not matter.
                string line = reader.ReadLine().Trim();
                lineNumber++;
                // Text after "//" becomes the name suffix of both rasters, in place of the header
                // line.
                if (line.StartsWith("//"))
                {
                    if (!hadSurfaceinfo)
                    {
                        info = line.Substring(2).Trim();
                    }
                    continue;
                }

                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                string[] rows = line.Split(_splitting_chars, StringSplitOptions.RemoveEmptyEntries);
                // Only the first three columns are read; extra columns are allowed.
                bool goodLine = rows.Length >= 3;
                bool hasPointIdx0 = false;
                bool hasPointIdx1 = false;
                bool hasPointIdx2 = false;
                if (goodLine && hasGridSize) // dont care about surface if no grid size to produce grids from
                {
                    hasPointIdx0 = int.TryParse(rows[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int pt0);
                    hasPointIdx1 = int.TryParse(rows[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int pt1);
                    hasPointIdx2 = int.TryParse(rows[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int pt2);
                    if (hasPointIdx0 && hasPointIdx1 && hasPointIdx2)
                    {
                        triangles.Add((pt0,pt1,pt2));
                        // A stored triangle skips the anomaly check below.
                        continue;
                    }
                }
                if (!goodLine || !hasPointIdx0 || !hasPointIdx1 || !hasPointIdx2)
                {
                    // Each bad line counts once, but only the first three keep their line number
                    // and text for the report.
                    anomalyCount++;
                    if (anomalyCount <= MAX_REPORTED_ANOMALIES)
                    {
                        anomalyLines.Add(lineNumber);
                        badLines.Add(line);
                        anomalyReasons.Add("Surface entry must have three valid point indexes");
                    }
                }
            }

            elevation = null;
            design = null;
            if (hasGridSize)
            {
                // First pass: grow each surface's box from its complete triangles only, so each
                // grid covers just what will be drawn.
                reach elevReach = new reach();
                reach designReach = new reach();
                foreach ((int pt0, int pt1, int pt2) in triangles)
                {
                    if (designPts.TryGetValue(pt0, out surfaceInfo da)
                        && designPts.TryGetValue(pt1, out surfaceInfo db)
                        && designPts.TryGetValue(pt2, out surfaceInfo dc))
                    {
                        designReach.encompass(da.Location.X, da.Location.Y);
                        designReach.encompass(db.Location.X, db.Location.Y);
                        designReach.encompass(dc.Location.X, dc.Location.Y);
                    }
                    if (elevationPts.TryGetValue(pt0, out surfaceInfo ea)
                        && elevationPts.TryGetValue(pt1, out surfaceInfo eb)
                        && elevationPts.TryGetValue(pt2, out surfaceInfo ec))
                    {
                        elevReach.encompass(ea.Location.X, ea.Location.Y);
                        elevReach.encompass(eb.Location.X, eb.Location.Y);
                        elevReach.encompass(ec.Location.X, ec.Location.Y);
                    }
                }
                Rect designEnvelope = designReach.ToEnvelope(pixelSize);
                Rect elevationEnvelope = elevReach.ToEnvelope(pixelSize);
                // An empty envelope means that surface has no complete triangle, so no grid is
                // allocated for it.
                double[,] elevGrid = elevationEnvelope.IsEmpty ? null : InitializeGridBasedonEnvelope(elevationEnvelope, nullValue, pixelSize);
                double[,] designGrid = designEnvelope.IsEmpty ? null : InitializeGridBasedonEnvelope(designEnvelope, nullValue, pixelSize);
                // Second pass: each grid point the scan-line helper finds inside a triangle gets
                // the height of the plane through that triangle's three vertices. Where triangles
                // share cells, the later triangle's value remains.
                foreach ((int pt0, int pt1, int pt2) in triangles)
                {
                    if (designPts.TryGetValue(pt0, out surfaceInfo da)
                        && designPts.TryGetValue(pt1, out surfaceInfo db)
                        && designPts.TryGetValue(pt2, out surfaceInfo dc))
                    {
                        List<Point> points =
                        [
                            da.Location,
                            db.Location,
                            dc.Location
                        ];
                        foreach (Point designPoint in GetPointsWithinPolygonByScanLineOblique(points, pixelSize))
                        {
                            double z = ValueOn3PointPlaneByNormal(designPoint, da.Location, db.Location, dc.Location, da.Height, db.Height, dc.Height);
                            // The envelope was built from these same vertices, so points inside
                            // this triangle fall within the grid it sized.
                            CommonLib.HelperCode.Point<int> location = MapLib.GridHelpers.GetGridLocation(designEnvelope, designGrid, designPoint);
                            designGrid[location.X, location.Y] = z;
                        }
                    }
                    if (elevationPts.TryGetValue(pt0, out surfaceInfo ea)
                        && elevationPts.TryGetValue(pt1, out surfaceInfo eb)
                        && elevationPts.TryGetValue(pt2, out surfaceInfo ec))
                    {
                        List<Point> points =
                        [
                            ea.Location,
                            eb.Location,
                            ec.Location
                        ];
                        foreach (Point elevationPoint in GetPointsWithinPolygonByScanLineOblique(points, pixelSize))
                        {
                            double z = ValueOn3PointPlaneByNormal(elevationPoint, ea.Location, eb.Location, ec.Location, ea.Height, eb.Height, ec.Height);
                            CommonLib.HelperCode.Point<int> location = MapLib.GridHelpers.GetGridLocation(elevationEnvelope, elevGrid, elevationPoint);
                            elevGrid[location.X, location.Y] = z;
                        }
                    }
                }
                // Raster stores are made for both surfaces even when empty; only the layer
                // wrapping is skipped below.
                MapLib.RasterStoreFast elevRaster = new MapLib.RasterStoreFast(MapLib.RasterDataTypes.Single, "Elevations " + info)
                {
                    Envelope = elevationEnvelope,
                    Grid = elevGrid,
                    NullValue = nullValue,
                    UTMZone = _utmZone,
                    UTMNS = _utmZoneNs,
                };
                MapLib.RasterStoreFast designRaster = new MapLib.RasterStoreFast(MapLib.RasterDataTypes.Single, "Design " + info)
                {
                    Envelope = designEnvelope,
                    Grid = designGrid,
                    NullValue = nullValue,
                    UTMZone = _utmZone,
                    UTMNS = _utmZoneNs,
                };
                // A surface with no complete triangle, such as one whose heights are all null,
                // gives no layer.
                elevation = elevationEnvelope.IsEmpty ? null : new ElevationLayerVariables(elevRaster){DisplayName = "Elevations " + info, SurfaceType = SurfaceType.OriginalSurface};
                design = designEnvelope.IsEmpty ? null : new ElevationLayerVariables(designRaster){DisplayName = "Design " + info, SurfaceType = SurfaceType.DesignSurface};
            }
            // The section's header text names the anomalies in the report.
            summariseAnomalies(firstLine, anomalies, anomalyCount, anomalyLines, anomalyReasons, badLines);
        }

        /// <summary>
        /// Reads the X,Y pairs of a #Field or #Feature body, converting each point as it is read.
        /// Bad lines are skipped and reported, so the result can have fewer points than the section
        /// has lines, or none at all.
        /// </summary>
        private List<Point> readInFeature(TextReader reader, ref long lineNumber, string firstLine, ref List<string> anomalies, bool isField = false)
        {
            bool first = isField;
            long anomalyCount = 0;
            List<long> anomalyLines = new List<long>();
            List<string> anomalyReasons = new List<string>();
            List<string> badLines = new List<string>();
            List<Point> result = new List<Point>();
            while (reader.Peek() != '#' && reader.Peek() != -1)
            {
                string line = reader.ReadLine().Trim();
                lineNumber++;
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith("//"))
                {
                    continue;
                }

                string[] rows = line.Split(_splitting_chars, StringSplitOptions.RemoveEmptyEntries);
                // For fields, a first data line with exactly six columns is taken as a header and
                // skipped. Because first is cleared after any data line, only the very first one
                // can be skipped.
                if (first && rows.Length == 6)
                {
                    first = false;
                    continue;
                }
                bool goodLine = rows.Length >= 2;
                bool hasX = false;
                bool hasY = false;
                if (goodLine)
                {
                    // Only the first two columns are read, as X and Y.
                    hasX = double.TryParse(rows[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double sx);
                    hasY = double.TryParse(rows[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double sy);
                    if (hasX && hasY)
                    {
                        result.Add(convertPoint2d(sx, sy));
                    }
                }
                if (!goodLine || !hasX || !hasY)
                {
                    anomalyCount++;
                    if (anomalyCount <= MAX_REPORTED_ANOMALIES)
                    {
                        string sectionName = isField ? "Field" : "Feature";
                        anomalyLines.Add(lineNumber);
                        badLines.Add(line);
                        // The reason tells too few columns apart from numbers that don't parse.
                        anomalyReasons.Add(sectionName +
                                           (goodLine
                                               ? " entry must have valid X and Y"
                                               : " entry must have X and Y"));
                    }
                }
                first = false;
            }
            summariseAnomalies(firstLine, anomalies, anomalyCount, anomalyLines, anomalyReasons, badLines);
            return result;
        }

        /// <summary>
        /// Reads the #Points body. Columns are: index, a second column that is not read, X, Y,
        /// existing height, design height, and an optional label. Each height that parses puts the
        /// point into its own dictionary under the index, so one index can be in one surface and
        /// not the other. A repeated index makes Dictionary.Add throw, which ends the load.
        /// </summary>
        private void readInPointsWithTwoHeights(StreamReader reader, ref long lineNumber,
            string firstLine, 
            out Dictionary<int, surfaceInfo> elevationPts, 
            out Dictionary<int, surfaceInfo> designPts, 
            out List<PointLabel> minorLabels, ref List<string> anomalies)
        {
            long anomalyCount = 0;
            elevationPts = new Dictionary<int, surfaceInfo>();
            designPts = new Dictionary<int, surfaceInfo>();
            minorLabels = new List<PointLabel>();
            List<long> anomalyLines = new List<long>();
            List<string> anomalyReasons = new List<string>();
            List<string> badLines = new List<string>();
            while (reader.Peek() != '#' && reader.Peek() != -1)
            {
                string line = reader.ReadLine().Trim();
                lineNumber++;
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith("//"))
                {
                    continue;
                }

                string[] rows = line.Split(_splitting_chars, StringSplitOptions.RemoveEmptyEntries);
                // Six columns are required; a seventh, if present, becomes a label.
                bool goodLine = rows.Length >= 6;
                bool hasOptionalLabel = rows.Length >= 7;
                bool hasIdx = false;
                bool hasX = false;
                bool hasY = false;
                bool hasFirstHeight = false;
                bool hasSecondHeight = false;
                if (goodLine)
                {
                    // The index is used only when X and Y also parse.
                    hasIdx = int.TryParse(rows[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int idx);
                    //Second column is sometimes "Selected", "Surface1", "Surface2"
                    hasX = double.TryParse(rows[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double x);
                    hasY = double.TryParse(rows[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double y);
                    bool firstHeightParsed = double.TryParse(rows[4], NumberStyles.Float, CultureInfo.InvariantCulture, out double h1);
                    // "null" counts as present for the validity check, but adds nothing to that
                    // surface.
                    hasFirstHeight = firstHeightParsed || rows[4] == "null"; // This one may be null in Exports
                    bool secondHeightParsed = double.TryParse(rows[5], NumberStyles.Float, CultureInfo.InvariantCulture, out double h2);
                    hasSecondHeight = secondHeightParsed || rows[5] == "null"; // This one may be null in Exports
                    if (hasX && hasY)
                    {
                        if (hasIdx)
                        {
                            // convertPoint overwrites x and y in place, so the file values are
                            // kept to convert again for the other height. Each conversion
                            // reprojects its own height alongside.
                            double sourceX = x;
                            double sourceY = y;
                            if (secondHeightParsed)
                            {
                                convertPoint(ref x, ref y, ref h2);
                                designPts.Add(idx, new surfaceInfo(x,y,h2));
                            }

                            if (firstHeightParsed)
                            {
                                x = sourceX;
                                y = sourceY;
                                convertPoint(ref x, ref y, ref h1);
                                elevationPts.Add(idx, new surfaceInfo(x,y,h1));
                            }
                        }

                        if (hasOptionalLabel)
                        {
                            // The label takes the x and y as left after the conversions above, and
                            // its value is the first height (0 when that did not parse, since
                            // TryParse leaves 0 on failure).
                            PointLabel minorLabel = new PointLabel()
                            {
                                Location = new Point(x, y), 
                                Label = rows[6],
                                Value = h1
                            };
                            minorLabels.Add(minorLabel);
                        }
                    }
                }
                // A label can already have been added for a line flagged here, for example one
                // whose index does not parse.
                if (!goodLine || !hasX  || !hasY || !hasFirstHeight || !hasSecondHeight || !hasIdx)
                {
                    anomalyCount++;
                    if (anomalyCount <= MAX_REPORTED_ANOMALIES)
                    {
                        anomalyLines.Add(lineNumber);
                        badLines.Add(line);
                        anomalyReasons.Add("Points entry was malformed");
                    }
                }

            }
            summariseAnomalies(firstLine, anomalies, anomalyCount, anomalyLines, anomalyReasons, badLines);
        }

        /// <summary>
        /// Reads a #Code or #Description body into labels. The position comes from the third and
        /// fourth columns, the value from the fifth, and the text from the seventh; the first,
        /// second and sixth columns are not read.
        /// </summary>
        private List<PointLabel> readInPoints(string sectionName, StreamReader reader, ref long lineNumber, string firstLine, ref List<string> anomalies, Color symbolColor)
        {
            long anomalyCount = 0;
            List<long> anomalyLines = new List<long>();
            List<string> anomalyReasons = new List<string>();
            List<string> badLines = new List<string>();
            List<PointLabel> minorLabels = new List<PointLabel>();
            while (reader.Peek() != '#' && reader.Peek() != -1)
            {
                string line = reader.ReadLine().Trim();
                lineNumber++;
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith("//"))
                {
                    continue;
                }

                string[] rows = line.Split(_splitting_chars, StringSplitOptions.RemoveEmptyEntries);
                bool goodLine = rows.Length >= 7;
                bool hasX = false;
                bool hasY = false;
                if (goodLine)
                {
                    hasX = double.TryParse(rows[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double x);
                    hasY = double.TryParse(rows[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double y);
                    // The height is not checked. An unparsable one leaves z at 0, and that value
                    // is converted with the point.
                    double.TryParse(rows[4], NumberStyles.Float, CultureInfo.InvariantCulture, out double z);
                    if (goodLine && hasX && hasY)
                    {
                        convertPoint(ref x, ref y, ref z);
                        PointLabel minorLabel = new PointLabel()
                        {
                            Location = new Point(x, y),
                            Label = rows[6],
                            Value = z
                        };
                        minorLabels.Add(minorLabel);
                    }
                }
                if (!goodLine || !hasX  || !hasY)
                {
                    anomalyCount++;
                    if (anomalyCount <= MAX_REPORTED_ANOMALIES)
                    {
                        anomalyLines.Add(lineNumber);
                        badLines.Add(line);
                        // The reason tells a short line apart from coordinates that don't parse.
                        anomalyReasons.Add(sectionName + " entry must have " + (!goodLine ? "7 columns for X, Y and 'code'" : "valid coordinates"));
                    }
                }

            }
            summariseAnomalies(firstLine, anomalies, anomalyCount, anomalyLines, anomalyReasons, badLines);
            return minorLabels;
        }

        /// <summary>
        /// Finds the first region whose SplitStep equals step and returns its SplitSourceCenter,
        /// with its PointA and PointB through the outs. With no match, all three are the origin.
        /// </summary>
        public Point GetCutInfo(IEnumerable<MapLib.Region> regions, int step,
            out Point pointA, out Point pointB)
        {
            pointA = new Point(0, 0);
            pointB = new Point(0, 0);
            foreach (MapLib.Region region in regions)
            {
                if (region.SplitStep == step)
                {
                    pointA = region.PointA;
                    pointB = region.PointB;
                    return region.SplitSourceCenter;
                }
            }
            return new Point(0,0);
        }

        /// <summary>
        /// Picks the polygon whose extent centre is nearest the given point by squared distance,
        /// which ranks the same as true distance. Ties keep the earlier polygon, and a layer with
        /// no polygons gives null. Example: for centre (10,10), extents centred at (12,10) and
        /// (10,13) score 4 and 9, so the first wins.
        /// </summary>
        public RegionPolygon FindPolygonByExtentCenter(RegionLayerVariables regionLayer, Point center)
        {
            double bestDistance = double.MaxValue;
            RegionPolygon bestInt = null;
            double left = 0, top = 0, right = 0, bottom = 0;
            foreach (RegionPolygon poly in regionLayer.Polygons)
            {
                // Extents are measured against the layer's shared vertex list.
                poly.GetExtent(regionLayer.Vertices, out left, out top, out right, out bottom);
                double cx = (left + right) / 2;
                double cy = (top + bottom) / 2;
                double dx = center.X - cx;
                double dy = center.Y - cy;
                double d = (dx * dx + dy * dy);
                if(d < bestDistance)
                {
                    bestDistance = d;
                    bestInt = poly;
                }
            }
            return bestInt;
        }

        /// <summary>
        /// Bounding box of every design point, not only those used in triangles, snapped outward to
        /// the pixel grid as reach.ToEnvelope does, with NaN again treated as 2. Here "top" holds
        /// the smallest Y and "bottom" the largest.
        /// </summary>
        internal Rect makeExtent(double pixelSize, Dictionary<int, surfaceInfo> designPts)
        {
            if (double.IsNaN(pixelSize))
            {
                pixelSize = 2;
            }
            double designLeft = double.MaxValue;
            double designRight = double.MinValue;
            double designTop = double.MaxValue;
            double designBottom = double.MinValue;
            foreach (surfaceInfo designPt in designPts.Values)
            {
                double x = designPt.Location.X;
                double y = designPt.Location.Y;
                if (x < designLeft)
                {
                    designLeft = x;
                }
                if (x > designRight)
                {
                    designRight = x;
                }
                if (y < designTop)
                {
                    designTop = y;
                }
                if (y > designBottom)
                {
                    designBottom = y;
                }
            }
            Rect designEnvelope = new Rect();
            designEnvelope.X = Math.Floor(designLeft / pixelSize) * pixelSize;
            designEnvelope.Y = Math.Floor(designTop / pixelSize) * pixelSize;
            designEnvelope.Width = Math.Ceiling(designRight / pixelSize) * pixelSize - designEnvelope.X;
            designEnvelope.Height = Math.Ceiling(designBottom / pixelSize) * pixelSize - designEnvelope.Y;
            return designEnvelope;
        }
    }
}
