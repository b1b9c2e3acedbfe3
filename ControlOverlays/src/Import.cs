/*
 * Turns geospatial files (shapefile, KML or KMZ, DXF, CSV, pctxyz, multiplane text and field-level
 * XML) into overlay, boundary and region layers, and probes files for feature counts and covered
 * UTM zones before import. Each Import method loads the file with its library, trims the extension
 * into a display name, and creates new layers that carry the caller's UTM zone and hemisphere.
 * Most keep a layer only when its own ImportShapes reports shapes. Boundary and region imports
 * then call IsGeometryValid and may ask, through a MessageBox, whether to repair self-intersection
 * with fixSelfIntersectionPolygon, which keeps the largest simple piece. Every member is static,
 * and nothing is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Windows;
using System.Windows.Media;
using CommonLib;
using CommonLib.HelperCode;
using CommonLib.Models;
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using DotSpatial.Data;
using DotSpatial.Projections;
using DotSpatial.Topology;
using DotSpatialHelpers;
using Newtonsoft.Json;
using netDxf;
using netDxf.Entities;
using OxyPlot;
using Shapes2DHelper;
using SharpKml.Base;
using SharpKml.Dom;
using SharpKml.Engine;
using Shapes;
using VectorStructures;
using VectorStructures.Boundaries;
using LineString = SharpKml.Dom.LineString;
using Point = SharpKml.Dom.Point;
using Polygon = SharpKml.Dom.Polygon;
using Vector = SharpKml.Base.Vector;
using Polyline = netDxf.Entities.Polyline;


namespace ControlOverlays
{
    /// <summary>
    /// Holds only static methods, two message constants and a nested result class. Each import call
    /// builds its own layers from scratch, so calls do not depend on each other or on the order
    /// they run in.
    /// </summary>
    public class Import
    {
        #region public function

        /// <summary>
        /// Public message text for reporting that imported polygons cannot form a valid region. The
        /// region imports below build their dialog text through getValidationErrorMessage instead
        /// of reading this constant.
        /// </summary>
        public const string INVALID_POLYGONS_FOR_REGION =
            "Valid (not self-intersecting) region cannot be created from imported polygons.";

        /// <summary>
        /// Boundary counterpart of the region message above, likewise exposed for callers to show.
        /// </summary>
        public const string INVALID_POLYGONS_FOR_BOUNDARY =
            "Valid (not self-intersecting) boundary cannot be created from imported polygons.";

        /// <summary>
        /// Opens the shapefile, builds an overlay matching its feature type, and always closes and
        /// disposes the file. Returns null for any other feature type.
        /// </summary>
        public static LayerVariables ImportShapefileAsOverlay(string path, int utmZone, string utmNs)
        {
            // DotSpatial picks the concrete reader from the file, and FeatureType below reflects
            // the geometry kind stored in the shapefile header.
            var featureSet = FeatureSet.Open(path);

            LayerVariables layer = null;
            // Chooses the overlay class from the geometry kind. The display flags are switched off
            // here, so imported lines and polygons start with no distance, angle or area labels.
            switch (featureSet.FeatureType)
            {
                case FeatureType.Point:
                case FeatureType.MultiPoint:
                    layer = new PointOverlay();
                    break;
                case FeatureType.Line:
                    // Touches Features under retry so they are loaded before the importer reads
                    // them. The read can throw ArgumentException on the first attempt.
                    RunWith.RetryOn<ArgumentException>(() => {
                        var features = featureSet.Features;
                    });
                    layer = new PolylineOverlay {ShowDistances = false, ShowAngles = false};
                    break;
                case FeatureType.Polygon:
                    layer = new PolygonOverlay {ShowDistances = false, ShowAngles = false, ShowArea = false};
                    break;
            }

            // Only the three overlay kinds above implement the importer, so any other type leaves
            // layer null.
            if (layer is IImportShapefile importer)
            {
                (layer as IGeometryLayer).UtmZone = utmZone;
                (layer as IGeometryLayer).UtmNs = utmNs;
                // The layer reads straight from the still-open feature set, so this call must come
                // before Close and Dispose below. The returned count is not checked here, so a
                // shapefile with no features still produces a named, empty layer.
                importer.ImportShapes(featureSet);
                var fileName = Path.GetFileName(path);
                // Four characters is the length of ".shp". For example, "Fields.SHP" becomes
                // "Fields", and a path with any other extension keeps its full file name as the
                // display name.
                if (fileName.EndsWith(".shp", StringComparison.CurrentCultureIgnoreCase))
                {
                    fileName = fileName.Substring(0, fileName.Length - 4);
                }

                layer.DisplayName = fileName;
            }
            else
            {
                layer = null;
            }

            // Reached on both branches, so the feature set is released even when the type was
            // unsupported and layer is null.
            featureSet.Close();
            featureSet.Dispose();

            return layer;
        }

        /// <summary>
        /// Columns are tried in the order of the names given and matched case-insensitively. The
        /// first hit wins, and null is returned when none match.
        /// </summary>
        public static DataColumn FindColumn(DataColumnCollection columns, params string[] columnNames)
        {
            // The outer loop runs over the requested names, so their order sets the priority.
            // FindColumn(cols, "Name", "Label") returns a Label column only when no Name column
            // exists, wherever the columns sit in the table.
            foreach (var columnName in columnNames)
            {
                for (var i = 0; i < columns.Count; i++)
                {
                    var item = columns[i];
                    // The true flag ignores case using the current culture, so "NAME", "Name" and
                    // "name" all match.
                    if (string.Compare(item.ColumnName, columnName, true) == 0)
                        return item;
                }
            }

            return null;
        }

        /// <summary>
        /// A missing column gives null. The as cast also gives null for DBNull and for any value
        /// that is not a string, such as a number cell, so callers cannot tell those cases apart.
        /// </summary>
        public static string ReadString(DataRow dataRow, DataColumn column)
        {
            if (column == null)
                return null;
            return dataRow[column] as string;
        }

        /// <summary>
        /// Returns 0.0 for a missing column, a null value or a non-double value. Integer columns
        /// also read as 0.
        /// </summary>
        public static double ReadDouble(DataRow dataRow, DataColumn column)
        {
            if (column == null)
                return 0.0;
            // A DataRow returns DBNull.Value for an empty cell rather than null. DBNull fails the
            // double pattern below, so it reads as 0.0 too.
            var obj = dataRow[column];
            if (obj == null)
                return 0.0;
            if (obj is double item)
                return item;
            return 0.0;
        }

        /// <summary>
        /// Accepts "RRGGBB" with an optional leading "#". Anything else, including a missing
        /// column, gives black.
        /// </summary>
        public static Color ReadColor(DataRow dataRow, DataColumn column)
        {
            if (column != null)
            {
                // Reuses ReadString, so a numeric or DBNull cell arrives here as null and falls
                // through to black.
                var str = ReadString(dataRow, column);
                if (str != null)
                {
                    // TrimStart strips every leading '#', so "##FF8000" is accepted as well as
                    // "#FF8000".
                    if (str.StartsWith("#"))
                        str = str.TrimStart('#');
                    // Each two-character pair parses as hex into 0 to 255, so the byte casts
                    // cannot overflow. Example: "FF8000" gives red 255, green 128 and blue 0.
                    // "FF80GG" fails on the last pair, and a seven-character string fails the
                    // length test, so both give black.
                    if (str.Length == 6 && int.TryParse(str.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.CurrentCulture, out var red) && (int.TryParse(str.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.CurrentCulture, out var green) && int.TryParse(str.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.CurrentCulture, out var blue)))
                        return Color.FromRgb((byte)red, (byte)green, (byte)blue);
                }
            }

            return Colors.Black;
        }

        /// <summary>
        /// true only for a bool true or a non-zero int or long. Every other type is false.
        /// </summary>
        public static bool ReadBool(DataRow dataRow, DataColumn column)
        {
            if (column == null)
                return false;
            var obj = dataRow[column];
            if (obj == null)
                return false;
            // A zero int or long fails its when clause and lands in default. Strings such as
            // "true", DBNull, and short or byte cells also land there and read as false.
            switch (obj)
            {
                case bool boolValue:
                    return boolValue;
                case int intValue when intValue != 0:
                    return true;
                case long longValue when longValue != 0L:
                    return true;
                default:
                    return false;
            }
        }



        /// <summary>
        /// Falls back to Circle when the number is not a defined PointTypes value. Convert.ToInt32
        /// can still throw on a non-numeric value.
        /// </summary>
        public static PointTypes ReadSymbol(DataRow dataRow, DataColumn column)
        {
            // Circle is the answer for every case that cannot produce a defined symbol: a missing
            // column, a null or DBNull cell, or an out-of-range number.
            var pointTypes = PointTypes.Circle;
            if (column == null)
                return pointTypes;
            var obj = dataRow[column];
            if (obj == null || obj is DBNull)
                return pointTypes;
            // Convert.ToInt32 rounds a double to the nearest integer, with halves going to the
            // even number. So 2.5 becomes 2 and 3.5 becomes 4 before the enum check.
            var symbolNumber = Convert.ToInt32(obj);
            // IsDefined accepts only exact enum values, so a number such as -1 or 999 returns
            // Circle rather than being cast to an undefined PointTypes value.
            if (Enum.IsDefined(typeof(PointTypes), symbolNumber))
                return (PointTypes)symbolNumber;
            return pointTypes;
        }

        public static double ReadSymbolSize(DataRow dataRow, DataColumn column)
        {
            // Four is used when the column is missing or the cell is null, and it is the value
            // that the clamp below then checks.
            var symbolSize = 4.0;
            if (column == null)
                return symbolSize;
            var obj = dataRow[column];
            if (obj == null)
                return symbolSize;
            // int and long cells are widened to double. The clamp afterwards applies to every
            // path, so a negative cell such as -3 becomes 0.
            switch (obj)
            {
                case double doubleValue:
                    symbolSize = doubleValue;
                    break;
                case int intValue:
                    symbolSize = intValue;
                    break;
                case long longValue:
                    symbolSize = longValue;
                    break;
            }

            // Clamped to the range 0 to OverlayEditor.MaxSymbolSize. A value of an unhandled type
            // keeps the default of 4.
            if (symbolSize < 0.0)
                symbolSize = 0.0;
            else if (symbolSize > OverlayEditor.MaxSymbolSize)
                symbolSize = OverlayEditor.MaxSymbolSize;
            return symbolSize;
        }

        /// <summary>
        /// Throws on an empty path or a missing file. If the normal load gives no root, it retries
        /// with a non-strict parse of the raw text, and the root may still be null.
        /// </summary>
        public static KmlFile LoadKml(string path)
        {
            // An empty path is rejected before any file access, so callers get ArgumentException
            // rather than a file-system error.
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException("Path not specified");
            }

            if (!File.Exists(path))
            {
                throw new FileNotFoundException("File cannot be found");
            }

            KmlFile kmlRootFile;
            // A KMZ is a zip, so only its default KML entry is read.
            if (path.EndsWith(".kmz", StringComparison.CurrentCultureIgnoreCase))
            {
                // The stream must stay open until GetDefaultKmlFile has read the entry, which is
                // why the zip reader is nested inside the stream's using block.
                using (var file = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    using (var file2 = KmzFile.Open(file))
                    {
                        kmlRootFile = file2.GetDefaultKmlFile();
                    }
                }
            }
            else
            {
                using (var reader = File.OpenText(path))
                {
                    // A plain KML file is loaded through a text reader. Its result is checked
                    // below for a missing root before being returned.
                    kmlRootFile = KmlFile.Load(reader);
                }
            }

            // The fallback rereads the path as text. For a KMZ, that text is the raw zip content
            // rather than its KML entry.
            if (kmlRootFile == null || kmlRootFile.Root == null)
            {
                var s = File.ReadAllText(path);
                var parser = new Parser();
                // The false flag makes this parse lenient about namespaces, so a document that the
                // normal load rejects for namespace reasons can still yield a root.
                parser.ParseString(s, false);
                if (parser.Root != null)
                {
                    // Wraps the parsed root in a KmlFile, so callers get the same type as on the
                    // normal path. The true argument lets duplicate ids through.
                    kmlRootFile = KmlFile.Create(parser.Root, true);
                }
            }


            return kmlRootFile;
        }


        /// <summary>
        /// Creates at most one overlay each for polygons, lines and points. Each overlay is handed
        /// every element and keeps only its own kind. kml is dereferenced without a null check.
        /// </summary>
        public static List<LayerVariables> ImportKmlAsOverlay(string path, int utmZone, string utmNs)
        {
            // LoadKml throws for an empty path or a missing file, so those cases surface as
            // exceptions here rather than as a null result.
            var kml = LoadKml(path);
            if (kml.Root == null)
            {
                return null;
            }

            var list = new List<LayerVariables>();
            // Flatten walks the whole element tree, so polygons, lines and points nested in
            // folders, placemarks or multi-geometries are all reached.
            var elements = kml.Root.Flatten();
            var filename = Path.GetFileName(path);
            // Both extensions are four characters long. For example, "Farm.KMZ" becomes "Farm" and
            // "Farm.kml" also becomes "Farm".
            if (filename.EndsWith(".kml", StringComparison.CurrentCultureIgnoreCase) || filename.EndsWith(".kmz", StringComparison.CurrentCultureIgnoreCase))
            {
                filename = filename.Substring(0, filename.Length - 4);
            }

            // Each geometry kind is tested on its own, so a file with both polygons and points
            // yields two layers that share the same display name.
            if (elements.OfType<Polygon>().ToList().Count > 0)
            {
                var polygonOverlay = new PolygonOverlay { DisplayName = filename, ShowDistances = false, ShowAngles = false, ShowArea = false };
                polygonOverlay.UtmZone = utmZone;
                polygonOverlay.UtmNs = utmNs;
                // A layer is added only when its importer reports at least one shape. So a
                // document whose polygons all fail to import adds no polygon layer.
                if (polygonOverlay is IImportKml loader && loader.ImportShapes(elements) > 0)
                {
                    list.Add(polygonOverlay);
                }
            }

            if (elements.OfType<LineString>().ToList().Count > 0)
            {
                var polylineOverlay = new PolylineOverlay { DisplayName = filename, ShowDistances = false, ShowAngles = false };
                polylineOverlay.UtmZone = utmZone;
                polylineOverlay.UtmNs = utmNs;
                if (polylineOverlay is IImportKml loader && loader.ImportShapes(elements) > 0)
                {
                    list.Add(polylineOverlay);
                }
            }

            if (elements.OfType<Point>().ToList().Count > 0)
            {
                var pointOverlay = new PointOverlay {DisplayName = filename};
                pointOverlay.UtmZone = utmZone;
                pointOverlay.UtmNs = utmNs;
                if (pointOverlay is IImportKml loader && loader.ImportShapes(elements) > 0)
                {
                    list.Add(pointOverlay);
                }
            }

            // An empty list means the document had a root but no layer got any shapes. Null is
            // returned only when no root could be loaded.
            return list;
        }

        /// <summary>
        /// With separateLayers, each KML polygon becomes its own boundary layer named "file (n)",
        /// or by the boundary's own name when it has one. The first invalid polygon stops further
        /// imports.
        /// </summary>
        public static List<LayerVariables> ImportKmlAsBoundary(string path, int utmZone, string utmNs, bool separateLayers, bool ignoreGeometryValidity, out GeometryValidityErrors geometryValidityErrors)
        {
            // Set first, so every exit reports None unless validation actually runs. That includes
            // the null return, the empty return and the ignoreGeometryValidity path.
            geometryValidityErrors = GeometryValidityErrors.None;
            var kml = LoadKml(path);
            if (kml.Root == null)
            {
                return null;
            }

            var list = new List<LayerVariables>();
            var elements = kml.Root.Flatten();
            var filename = Path.GetFileName(path);
            if (filename.EndsWith(".kml", StringComparison.CurrentCultureIgnoreCase) || filename.EndsWith(".kmz", StringComparison.CurrentCultureIgnoreCase))
            {
                filename = filename.Substring(0, filename.Length - 4);
            }

            // Boundaries are built from polygons only, and any lines or points in the document are
            // ignored.
            var polygons = elements.OfType<Polygon>().ToList();
            if (polygons.Count == 0)
            {
                return list;
            }

            if (separateLayers)
            {
                // index is advanced only after a polygon imported shapes, so names stay
                // consecutive. If the second polygon imports nothing, the third is still named
                // "(2)".
                int index = 1;
                foreach (var polygon in polygons)
                {
                    string name = string.Format("{0} ({1})", filename, index);
                    BoundaryLayerVariables boundary = new BoundaryLayerVariables { UtmZone = utmZone, UtmNs = utmNs, DisplayName = name };
                    if (boundary is IImportKml loader)
                    {

                        // Wrapping one polygon in a one-item list makes the importer build a layer
                        // from that shape alone.
                        if (loader.ImportShapes(new List<Polygon> { polygon }) > 0)
                        {
                            if (!ignoreGeometryValidity)
                            {
                                geometryValidityErrors = boundary.IsGeometryValid();
                                if (geometryValidityErrors == GeometryValidityErrors.SelfIntersection)
                                {
                                    // Autocorrect is offered only for self-intersection. Other
                                    // errors leave the error set and stop the loop.
                                    if (MessageBox.Show(getValidationErrorMessage(geometryValidityErrors) + Environment.NewLine + "Do you want T3D to autocorrect your data?", "Boundary import(" + boundary.Name + ")", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk) == MessageBoxResult.OK)
                                    {
                                        // fixSelfIntersectionBoundary rewrites this boundary's
                                        // sub-boundaries and returns the same object. Validity is
                                        // then checked again on the repaired geometry.
                                        boundary = fixSelfIntersectionBoundary(boundary);
                                        geometryValidityErrors = boundary.IsGeometryValid();
                                    }
                                }
                            }

                            // The error persists after a break, so the caller sees it through the
                            // out parameter.
                            if (geometryValidityErrors != GeometryValidityErrors.None)
                            {
                                break;
                            }

                            // A name carried by the imported boundary replaces the numbered name.
                            // The number is still used up by index++ below.
                            if (boundary.MultiBoundary != null && !string.IsNullOrEmpty(boundary.MultiBoundary.BoundaryName))
                            {
                                boundary.DisplayName = boundary.MultiBoundary.BoundaryName;
                            }

                            // addLayer can still drop the boundary if it has no vertices left
                            // after empty polygons are removed, even though index advances.
                            addLayer(list, boundary);
                            index++;
                        }
                    }
                }
            }
            else
            {
                // Named after the file alone, with no number, because at most one layer comes out
                // of combined mode.
                var boundary = new BoundaryLayerVariables { UtmZone = utmZone, UtmNs = utmNs, DisplayName = filename };
                // In combined mode, the whole flattened document is passed in, and the importer
                // picks out the polygons.
                if (boundary is IImportKml loader && loader.ImportShapes(elements) > 0)
                {
                    if (!ignoreGeometryValidity)
                    {
                        geometryValidityErrors = boundary.IsGeometryValid();
                        if (geometryValidityErrors == GeometryValidityErrors.SelfIntersection)
                        {
                            if (MessageBox.Show(getValidationErrorMessage(geometryValidityErrors) + Environment.NewLine + "Do you want T3D to autocorrect your data?", "Boundary import", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk) == MessageBoxResult.OK)
                            {
                                boundary = fixSelfIntersectionBoundary(boundary);
                                geometryValidityErrors = boundary.IsGeometryValid();
                            }
                        }
                    }

                    // With ignoreGeometryValidity set, the error is still None from the start, so
                    // the layer always reaches addLayer.
                    if (geometryValidityErrors == GeometryValidityErrors.None)
                    {
                        addLayer(list, boundary);
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Changes both arguments. The layer loses its empty polygons, and the list gains the layer
        /// only when some vertices remain, so a layer whose parts were all empty is dropped.
        /// </summary>
        public static void addLayer(List<LayerVariables> layers, GeometryLayerVariables newLayer)
        {
            // Empty polygons are removed before the vertex check, so a layer made only of empty
            // parts is dropped. newLayer is dereferenced here before its null test.
            newLayer.Polygons.RemoveAll(newLayer.Polygons.Where(p => p.Count == 0).ToList());
            if (newLayer != null && newLayer.VertexCount != 0)
            {
                layers.Add(newLayer);
            }
        }

        /// <summary>
        /// Region version of the KML import. It offers no autocorrect, so any invalid polygon ends
        /// the import.
        /// </summary>
        public static List<LayerVariables> ImportKmlAsRegion(string path, int utmZone, string utmNs, bool separateLayers, bool ignoreGeometryValidity,out GeometryValidityErrors geometryValidityErrors)
        {
            // Same preparation as the boundary version: the error starts as None, and a null root
            // returns null.
            geometryValidityErrors = GeometryValidityErrors.None;
            var kml = LoadKml(path);
            if (kml.Root == null)
            {
                return null;
            }

            var list = new List<LayerVariables>();
            var elements = kml.Root.Flatten();
            var filename = Path.GetFileName(path);
            if (filename.EndsWith(".kml", StringComparison.CurrentCultureIgnoreCase) || filename.EndsWith(".kmz", StringComparison.CurrentCultureIgnoreCase))
            {
                filename = filename.Substring(0, filename.Length - 4);
            }

            var polygons = elements.OfType<Polygon>().ToList();
            if (polygons.Count == 0)
            {
                return list;
            }

            if (separateLayers)
            {
                int index = 1;
                foreach (var polygon in polygons)
                {
                    string name = string.Format("{0} ({1})", filename, index);
                    RegionLayerVariables region = new RegionLayerVariables { UtmZone = utmZone, UtmNs = utmNs, DisplayName = name };
                    if (region is IImportKml loader)
                    {
                        if (loader.ImportShapes(new List<Polygon> { polygon }) > 0)
                        {
                            if (!ignoreGeometryValidity)
                            {
                                // There is no repair step here, so any error from IsGeometryValid,
                                // self-intersection included, leads straight to the break.
                                geometryValidityErrors = region.IsGeometryValid();
                            }

                            // An invalid shape is not added to the list
                            if (geometryValidityErrors != GeometryValidityErrors.None)
                            {
                                break;
                            }

                            // Regions take their name from the first polygon's own name, whereas
                            // boundaries read the multiboundary's name.
                            if (region.Polygons != null && region.Polygons.Count > 0 && !string.IsNullOrEmpty(region.Polygons[0].Name))
                            {
                                region.DisplayName = region.Polygons[0].Name;
                            }

                            // index advances as in the boundary import, so the next polygon gets
                            // the following number.
                            addLayer(list, region);
                            index++;
                        }
                    }
                }
            }
            else
            {
                var region = new RegionLayerVariables { UtmZone = utmZone, UtmNs = utmNs, DisplayName = filename };
                // In combined mode, the whole flattened element list goes to one region, and its
                // importer picks out the polygons.
                if (region is IImportKml loader && loader.ImportShapes(elements) > 0)
                {
                    if (!ignoreGeometryValidity)
                    {
                        geometryValidityErrors = region.IsGeometryValid();
                    }

                    // An invalid shape is not added to the list
                    if (geometryValidityErrors == GeometryValidityErrors.None)
                    {
                        addLayer(list, region);
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Thin pass-through. Both ref arguments are forwarded, so whatever zone and hemisphere the
        /// helper writes reach the caller.
        /// </summary>
        public static List<System.Windows.Point> LoadMultiplaneBounday(string filename, ref int utmZone, ref string utmNs)
        {
            return TrimbleDotGpsLib.Multiplane.TrimbleMultiplaneHelpers.LoadBoundaryInUtm(filename, ref utmZone, ref utmNs);
        }

        /// <summary>
        /// Turns the multiplane boundary into one polygon overlay. utmZone and utmNs are updated by
        /// the loader from the file.
        /// </summary>
        public static List<LayerVariables> ImportMultiplaneBoundaryAsOverlay(string path, ref int utmZone, ref string utmNs)
        {
            // Loaded before the layer is built, so the layer below receives the zone as updated by
            // the loader rather than the value the caller passed in.
            var points = LoadMultiplaneBounday(path,ref utmZone,ref utmNs);
            if (points == null)
            {
                return null;
            }

            var list = new List<LayerVariables>();
            var filename = Path.GetFileName(path);
            if (filename.EndsWith(".txt", StringComparison.CurrentCultureIgnoreCase))
            {
                filename = filename.Substring(0, filename.Length - 4);
            }

            // An empty point list returns an empty list rather than null. Null means the loader
            // returned no list at all.
            if (points.Count>0)
            {
                var polygonOverlay = new PolygonOverlay { DisplayName = filename, ShowDistances = false, ShowAngles = false, ShowArea = false };
                polygonOverlay.UtmZone = utmZone;
                polygonOverlay.UtmNs = utmNs;
                // The loaded points become one polygon, and the layer is kept only when the
                // importer accepts them.
                if (polygonOverlay is IImportMultiplaneBoundary loader && loader.ImportShapes(points) > 0)
                {
                    list.Add(polygonOverlay);
                }
            }
          
            return list;
        }



        /// <summary>
        /// Runs the loop at most twice. The second pass re-imports the auto-corrected points into a
        /// fresh layer. Autocorrect is offered only on the first pass.
        /// </summary>
        public static List<LayerVariables> ImportMultiplaneBoundaryAsBoundary(string path,ref int utmZone, ref string utmNs, bool ignoreGeometryValidity, out GeometryValidityErrors geometryValidityErrors)
        {
            // The error starts as None, so a null load or an empty import reports no error.
            geometryValidityErrors = GeometryValidityErrors.None;
         var points = LoadMultiplaneBounday(path, ref utmZone, ref utmNs);
            if (points == null)
            {
                return null;
            }

            var list = new List<LayerVariables>();
            var filename = Path.GetFileName(path);
            if (filename.EndsWith(".txt", StringComparison.CurrentCultureIgnoreCase))
            {
                filename = filename.Substring(0, filename.Length - 4);
            }

            // i counts passes. Pass 0 uses the loaded points and pass 1 uses the repaired ones.
            // Example: a self-crossing ring with OK pressed sets points to the largest simple
            // piece, sets i to 1, and loops to build a new layer with no autocorrect prompt.
            var i = 0;
            while (i < 2)
            {
                // A new layer on each pass, because the layer from pass 0 already holds the
                // unrepaired shape.
                var region = new BoundaryLayerVariables() { DisplayName = filename };
                region.UtmZone = utmZone;
                region.UtmNs = utmNs;
                if (region is IImportMultiplaneBoundary loader && loader.ImportShapes(points) > 0)
                {
                    if (!ignoreGeometryValidity)
                    {
                        // If the shape is self intersecting tell the user and don't add it to the list
                        geometryValidityErrors = region.IsGeometryValid();
                        // The i == 0 test limits autocorrect to one attempt. If the repaired shape
                        // is still invalid, it falls to the proceed prompt below instead.
                        if (geometryValidityErrors == GeometryValidityErrors.SelfIntersection && i == 0)
                        {
                            if (MessageBox.Show(getValidationErrorMessage(geometryValidityErrors) + Environment.NewLine + "Do you want T3D to autocorrect your data?", "Boundary import", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk) == MessageBoxResult.OK)
                            {
                                points = fixSelfIntersectionPolygon(points);
                                i ++;
                                // Restarts with the repaired points. Without this, the old invalid
                                // layer would be kept.
                                continue;  
                            }
                        }

                        // An invalid shape the user accepts is added here, and the break below
                        // prevents it being added a second time.
                        if (geometryValidityErrors != GeometryValidityErrors.None)
                        {
                            // OK adds the invalid layer and Cancel adds nothing. Either way, the
                            // error stays set and is reported through the out parameter.
                            if (MessageBox.Show(getValidationErrorMessage(geometryValidityErrors) + Environment.NewLine + "Do you want to proceed without geometry validity checks? (Weirdness may ensue).", "Boundary import", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk) == MessageBoxResult.OK)
                            {
                                addLayer(list, region);
                            }
                        }
                    }

                    // If the shape is self intersecting tell the user and don't add it to the list
                  if(geometryValidityErrors != GeometryValidityErrors.None)
                    {
                        break;
                    }

                    // Reached only when there is no error: either the geometry was valid or
                    // validation was skipped.
                    addLayer(list, region);
                }

                // The loop never repeats except through the continue above.
                break;
            }


           

            return list;
        }

        /// <summary>
        /// Collects every polygon's points first, repairing only the crossing ones. Vertices and
        /// polygons are then cleared and re-imported, because the points cannot be read back after
        /// the clear.
        /// </summary>
        private static RegionLayerVariables fixSelfIntersectionRegion(RegionLayerVariables region)
        {
            // One point list per polygon, in the same order as region.Polygons.
            var regions = new List<List<System.Windows.Point>>();
            for (int i = 0; i < region.Polygons.Count; i++)
            {
                // Polygons that do not cross themselves are copied unchanged, so one bad ring does
                // not alter its neighbours.
                if (region.IsPolygonCrossingItself(region.Polygons[i]))
                {
                    regions.Add(fixSelfIntersectionPolygon(region.GetRegionPolygonPoints(region.Polygons[i])));
                }
                else
                {
                    regions.Add(region.GetRegionPolygonPoints(region.Polygons[i]));
                }
            }

            region.Vertices.Clear();
            region.Polygons.Clear();
            foreach (var singleRegion in regions)
            {
                // Each list is imported by its own call, so the rebuilt region has one import per
                // original polygon, with repaired rings replaced by their largest piece.
                region.ImportShapes(singleRegion);
            }

            return region;
        }

        /// <summary>
        /// Repairs each sub-boundary in place and forces clockwise winding on every one, repaired
        /// or not. The geometry is rebuilt afterwards.
        /// </summary>
        private static BoundaryLayerVariables fixSelfIntersectionBoundary(BoundaryLayerVariables boundary)
        {
            for (int i = 0; i < boundary.MultiBoundary.Boundaries.Count; i++)
            {
                // A new SingleBoundary replaces the old entry, and only its point list is set.
                // Other properties such as UtmZone keep the new object's defaults.
                SingleBoundary boundaries = new SingleBoundary();
                // ToList copies the points, so repairing or reversing below works on a separate
                // list rather than on the entry being replaced.
                List<System.Windows.Point> outPoints = boundary.MultiBoundary.Boundaries[i].Boundary.ToList();
                // Assumes Polygons[i] lines up with MultiBoundary.Boundaries[i].
                if(boundary.IsPolygonCrossingItself(boundary.Polygons[i]))
                {
                    outPoints = fixSelfIntersectionPolygon(outPoints);
                }

                // fixSelfIntersectionPolygon already returns clockwise points. This reverse
                // therefore mostly changes rings that were not repaired but were wound the other
                // way.
                if (!Shapes2DHelper.PolygonMath.WindingIsClockwise(outPoints))
                {
                    outPoints.Reverse();
                }

                boundaries.Boundary = outPoints;
                boundary.MultiBoundary.Boundaries[i] = boundaries;
            }

            // Must run after all boundaries are replaced, so derived geometry matches the new
            // point lists.
            boundary.UpdateGeometry();

            return boundary;
        }

        /// <summary>
        /// Repairs a self-intersecting ring by splitting it into simple polygons and keeping only
        /// the largest by area. Every other piece is discarded.
        /// </summary>
        private static List<System.Windows.Point> fixSelfIntersectionPolygon(List<System.Windows.Point> polygon)
        {
            // The integer simplifier needs fixed-point input. A scale of 1000 keeps millimetre
            // resolution for metre coordinates, and anything finer is truncated.
            double scaleFactor = 1000;
            // Example: the point (123.4567, 10.0) becomes (123456, 10000). The cast truncates
            // toward zero, so -1.2345 becomes -1234 rather than -1235.
            List<List<IntBoundaryPoint>> simplifiedPolygons = EditBoundaryMath.SimplifyPolygon(polygon.Select(p => new IntBoundaryPoint((long)(p.X * scaleFactor), (long)(p.Y * scaleFactor))).ToList());
            List<System.Windows.Point> largestPolygon = new List<System.Windows.Point>();
            // If the simplifier returns no pieces, an empty list is returned.
            double largestArea = double.MinValue;
            for (int i = 0; i < simplifiedPolygons.Count; i++)
            {
                // The winding test is the same at either scale, so it runs on the raw integers.
                if (!Shapes2DHelper.PolygonMath.WindingIsClockwise(simplifiedPolygons[i].Select(p => new System.Windows.Point(p.X, p.Y)).ToList()))
                {
                    // Reverses the integer list in place, so the conversion back to doubles on the
                    // next line also gets clockwise order.
                    simplifiedPolygons[i].Reverse();
                }

                // Dividing by the scale restores the units. 123456 comes back as 123.456, so
                // anything below a thousandth is gone.
                List<System.Windows.Point> simplePolygon = simplifiedPolygons[i].Select(p => new System.Windows.Point(p.X / scaleFactor, p.Y / scaleFactor)).ToList();
                var area = Shapes2DHelper.PolygonMath.PolygonArea(simplePolygon);
                // Strict greater-than keeps the earliest piece when two pieces have equal area.
                // Starting from double.MinValue means the first piece is always taken.
                if (area > largestArea)
                {
                    largestArea = area;
                    largestPolygon = simplePolygon;
                }
            }

            return largestPolygon;
        }

        /// <summary>
        /// Maps an error kind to dialog text. Any value without a case returns the empty string.
        /// </summary>
        public static string getValidationErrorMessage(GeometryValidityErrors geometryValidityErrors)
        {
            string errorMessage = "";
            switch (geometryValidityErrors)
            {
                // None still gets a generic message rather than empty text, so a dialog built from
                // it is never blank.
                case GeometryValidityErrors.None:
                    errorMessage = "The imported geometries are problematic because... we're not sure why because :-|";
                    break;
                case GeometryValidityErrors.SelfIntersection:
                    errorMessage = "The imported geometries are problematic because there is some self intersection activity going on.";
                    break;
                case GeometryValidityErrors.Overlap:
                    errorMessage = "The imported geometries are problematic because there is some overlap activity going on.";
                    break;
                case GeometryValidityErrors.InternalRing:
                    errorMessage = "We can see there are some issues with internal rings.";
                    break;
                case GeometryValidityErrors.Winding:
                    errorMessage = "We can see there are some issues with this data due to winding direction.";
                    break;
                case GeometryValidityErrors.InvalidPoints:
                    errorMessage = "The imported geometries are problematic because there are some invalid points.";
                    break;
            }

            return errorMessage;
        }

        /// <summary>
        /// Same two-pass autocorrect flow as ImportMultiplaneBoundaryAsBoundary, producing a
        /// region.
        /// </summary>
        public static List<LayerVariables> ImportMultiplaneBoundaryAsRegion(string path, ref int utmZone, ref string utmNs, bool ignoreGeometryValidity, out GeometryValidityErrors geometryValidityErrors)
        {
            // Same flow as the boundary version. Only the layer type and the dialog titles differ.
            geometryValidityErrors = GeometryValidityErrors.None;
            var points = LoadMultiplaneBounday(path, ref utmZone, ref utmNs);
            if (points == null)
            {
                return null;
            }

            var list = new List<LayerVariables>();
            var filename = Path.GetFileName(path);
            if (filename.EndsWith(".txt", StringComparison.CurrentCultureIgnoreCase))
            {
                filename = filename.Substring(0, filename.Length - 4);
            }

            var i = 0;
            while (i < 2)
            {
                // A new region on each pass, so the pass-0 region with the unrepaired points is
                // discarded after autocorrect.
                var region = new RegionLayerVariables() { DisplayName = filename };
                region.UtmZone = utmZone;
                region.UtmNs = utmNs;
                if (region is IImportMultiplaneBoundary loader && loader.ImportShapes(points) > 0)
                {
                    if (!ignoreGeometryValidity)
                    {
                        // If the shape is self intersecting tell the user and don't add it to the list
                        geometryValidityErrors = region.IsGeometryValid();
                        // Autocorrect is offered only on the first pass. If the repaired points
                        // are still invalid, they go to the proceed prompt below.
                        if (geometryValidityErrors == GeometryValidityErrors.SelfIntersection && i ==0)
                        {
                            if (MessageBox.Show(getValidationErrorMessage(geometryValidityErrors) + Environment.NewLine + "Do you want T3D to autocorrect your data?", "Region import", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk) == MessageBoxResult.OK)
                            {
                                points = fixSelfIntersectionPolygon(points);
                                i ++;
                                continue;
                            }
                        }

                        if (geometryValidityErrors != GeometryValidityErrors.None)
                        {
                            if (MessageBox.Show(getValidationErrorMessage(geometryValidityErrors) + Environment.NewLine + "Do you want to proceed without geometry validity checks? (Weirdness may ensue).", "Region import", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk) == MessageBoxResult.OK)
                            {
                                // The user accepted the invalid region, so it is added here. The
                                // break below keeps it from being added again.
                                addLayer(list, region);
                            }
                        }
                    }

                    // If the shape is self intersecting tell the user and don't add it to the list
                    if (geometryValidityErrors != GeometryValidityErrors.None)
                    {
                        break;
                    }

                    // Reached only with no error, after a valid check or when validation was
                    // skipped.
                    addLayer(list, region);
                }

                break;
            }

            return list;
        }

        /// <summary>
        /// separateLayers splits every polygon of every shape into its own region. Each one is
        /// still checked and confirmed against the shape it came from.
        /// </summary>
        public static List<LayerVariables> ImportShapefileAsRegion(string path, int utmZone, string utmNs,bool separateLayers)
        {
            // The feature set is opened before the type check, and a non-polygon file throws
            // instead of returning null.
            IFeatureSet featureSet = FeatureSet.Open(path);
            if(featureSet.FeatureType != FeatureType.Polygon)
            {
                // Telemetry-ignored, so an expected user error is not reported.
                throw new ExceptionTelemetryIgnored("Shapefile does not contain polygons.");
            }

            var filename = Path.GetFileName(path);
            if (filename.EndsWith(".shp", StringComparison.CurrentCultureIgnoreCase))
            {
                filename = filename.Substring(0, filename.Length - 4);
            }

            List<LayerVariables> list = new List<LayerVariables>();
            RegionLayerVariables region;
            if (separateLayers)
            {
                // ShapeIndices holds one range per feature, so each feature is imported, validated
                // and confirmed on its own, with its own dialogs.
                foreach (ShapeRange shapeRange in featureSet.ShapeIndices)
                {
                    region = new RegionLayerVariables() { UtmZone = utmZone, UtmNs = utmNs, DisplayName = filename };
                    // Importing with a ShapeRange limits the region to that one feature's parts.
                    if (region.ImportShapes(featureSet, shapeRange) > 0)
                    {
                        // Validation always runs here, because this method takes no flag to skip
                        // it.
                        GeometryValidityErrors geometryValidityErrors = region.IsGeometryValid();
                        //If the shape is self intersecting tell the user and don't add it to the list
                        if (geometryValidityErrors == GeometryValidityErrors.SelfIntersection)
                        {
                            if (MessageBox.Show(getValidationErrorMessage(geometryValidityErrors) + Environment.NewLine + "Do you want T3D to autocorrect your data?", "Region import", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk) == MessageBoxResult.OK)
                            {
                                region = fixSelfIntersectionRegion(region);
                                geometryValidityErrors = region.IsGeometryValid();
                                
                            }
                        }

                        // addRegion covers three outcomes: valid, invalid but accepted, or invalid
                        // and declined. Only the first two add layers.
                        bool addRegion = false;
                        if (geometryValidityErrors != GeometryValidityErrors.None)
                        {
                            if (MessageBox.Show(getValidationErrorMessage(geometryValidityErrors) + Environment.NewLine + "Do you want to proceed without geometry validity checks? (Weirdness may ensue).", "Region import", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk) == MessageBoxResult.OK)
                            {
                                addRegion = true;
                            }
                        }
                        else
                        {
                            addRegion = true;
                        }

                        if (addRegion)
                        {
                            // Each polygon of the accepted region becomes a separate
                            // single-polygon layer, and all of them carry the file name with no
                            // number.
                            foreach (var regionPolygon in region.Polygons)
                            {
                                RegionLayerVariables newRegion = new RegionLayerVariables() { UtmZone = utmZone, UtmNs = utmNs, DisplayName = filename };
                                // Rebuilt from the polygon's points, so the new layer holds only
                                // that polygon and not the rest of the feature.
                                newRegion.ImportShapes(region.GetRegionPolygonPoints(regionPolygon));
                                addLayer(list, newRegion);
                            }
                        }
                    }
                }
            }
            else
            {
                region = new RegionLayerVariables() { UtmZone = utmZone, UtmNs = utmNs, DisplayName = filename };
                // Without a range, every feature goes into one region, so a single validation and
                // a single pair of dialogs cover the whole file.
                if (region.ImportShapes(featureSet) > 0)
                {
                    GeometryValidityErrors geometryValidityErrors = region.IsGeometryValid();
                    // If the shape is self intersecting tell the user and don't add it to the list
                    if (geometryValidityErrors == GeometryValidityErrors.SelfIntersection)
                    {
                        if (MessageBox.Show(getValidationErrorMessage(geometryValidityErrors) + Environment.NewLine + "Do you want T3D to autocorrect your data?", "Region import", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk) == MessageBoxResult.OK)
                        {
                            region = fixSelfIntersectionRegion(region);
                            geometryValidityErrors = region.IsGeometryValid();
                        }
                    }

                    bool addRegion = false;
                    if (geometryValidityErrors != GeometryValidityErrors.None)
                    {
                        if (MessageBox.Show(getValidationErrorMessage(geometryValidityErrors) + Environment.NewLine + "Do you want to proceed without geometry validity checks? (Weirdness may ensue).", "Region import", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk) == MessageBoxResult.OK)
                        {
                            addRegion = true;
                        }
                    }
                    else
                    {
                        addRegion =true;
                    }

                    if (addRegion)
                    {
                        // A declined invalid region leaves the list empty, so the caller gets an
                        // empty list rather than null.
                        addLayer(list, region);
                    }
                   
                }
            }

            // Released after both modes, once every region has been built from the feature set.
            featureSet.Close();
            featureSet.Dispose();

            return list;
        }

        /// <summary>
        /// In separate mode, every sub-boundary becomes its own layer. The layer zone comes from
        /// the sub-boundary, while the multiboundary takes the caller's zone.
        /// </summary>
        public static List<LayerVariables> ImportShapefileAsBoundary(string path, int utmZone, string utmNs, bool separateLayers)
        {
            IFeatureSet featureSet = FeatureSet.Open(path);
            if (featureSet.FeatureType != FeatureType.Polygon)
            {
                // Throws a plain Exception here, whereas the region import throws
                // ExceptionTelemetryIgnored for the same case.
                throw new Exception("Shapefile does not contain polygons.");
            }

            var filename = Path.GetFileName(path);
            if (filename.EndsWith(".shp", StringComparison.CurrentCultureIgnoreCase))
            {
                filename = filename.Substring(0, filename.Length - 4);
            }

            List<LayerVariables> list = new List<LayerVariables>();
            BoundaryLayerVariables boundary;
            if (separateLayers)
            {
                // index advances for every feature, imported or not, so the dialog header's
                // position matches the feature's place in the file.
                int index = 1;
                foreach (ShapeRange shapeRange in featureSet.ShapeIndices)
                {
                    boundary = new BoundaryLayerVariables() { UtmZone = utmZone, UtmNs = utmNs, DisplayName = filename };
                    if (boundary.ImportShapes(featureSet, shapeRange) > 0)
                    {
                        // Validation always runs here, because this method takes no flag to skip
                        // it.
                        GeometryValidityErrors geometryValidityErrors = boundary.IsGeometryValid();
                        // The header shows the position, for example "Boundary import(2/5)".
                        string messageHeader = string.Format("Boundary import({0}/{1})",index, featureSet.ShapeIndices.Count);
                        if (geometryValidityErrors == GeometryValidityErrors.SelfIntersection)
                        {
                            if (MessageBox.Show(getValidationErrorMessage(geometryValidityErrors) + Environment.NewLine + "Do you want T3D to autocorrect your data?", messageHeader, MessageBoxButton.OKCancel, MessageBoxImage.Asterisk) == MessageBoxResult.OK)
                            {
                                boundary = fixSelfIntersectionBoundary(boundary);
                                geometryValidityErrors = boundary.IsGeometryValid();
                            }
                        }

                        bool addBoundary = false;
                        if (geometryValidityErrors != GeometryValidityErrors.None)
                        {
                            if (MessageBox.Show(getValidationErrorMessage(geometryValidityErrors) + Environment.NewLine + "Do you want to proceed without geometry validity checks? (Weirdness may ensue).", messageHeader, MessageBoxButton.OKCancel, MessageBoxImage.Asterisk) == MessageBoxResult.OK)
                            {
                                addBoundary = true;
                            }
                        }
                        else
                        {
                            addBoundary = true;
                        }
                        

                        if (addBoundary)
                        {
                            // Each sub-boundary of the accepted feature becomes its own layer, so
                            // a feature with three sub-boundaries gives three layers.
                            foreach (var singleBoundary in boundary.MultiBoundary.Boundaries)
                            {
                                BoundaryLayerVariables newBoundary = new BoundaryLayerVariables() { UtmZone = singleBoundary.UtmZone, UtmNs = utmNs, DisplayName = filename };
                                // The wrapper gets a new list that holds only this sub-boundary,
                                // and it takes the caller's hemisphere for both the layer and the
                                // multiboundary.
                                newBoundary.MultiBoundary = new MultiBoundary(){Boundaries = new List<SingleBoundary>(), UtmNs = utmNs, UtmZone = utmZone};
                                newBoundary.MultiBoundary.Boundaries.Add(singleBoundary);
                                addLayer(list, newBoundary);
                            }
                        }
                    }

                    // Incremented outside the import test, so a feature that imports nothing still
                    // moves the counter.
                    index++;
                }
            }
            else
            {
                // In combined mode, every feature goes into one boundary, so at most one layer is
                // returned.
                boundary = new BoundaryLayerVariables() { UtmZone = utmZone, UtmNs = utmNs, DisplayName = filename };
                if (boundary.ImportShapes(featureSet) > 0)
                {
                    GeometryValidityErrors geometryValidityErrors = boundary.IsGeometryValid();
                    if (geometryValidityErrors == GeometryValidityErrors.SelfIntersection)
                    {
                        if (MessageBox.Show(getValidationErrorMessage(geometryValidityErrors) + Environment.NewLine + "Do you want T3D to autocorrect your data?", "Boundary import", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk) == MessageBoxResult.OK)
                        {
                            boundary = fixSelfIntersectionBoundary(boundary);
                            geometryValidityErrors = boundary.IsGeometryValid();
                        }
                    }

                    bool addBoundary = false;
                    if (geometryValidityErrors != GeometryValidityErrors.None)
                    {
                        if (MessageBox.Show(getValidationErrorMessage(geometryValidityErrors) + Environment.NewLine + "Do you want to proceed without geometry validity checks? (Weirdness may ensue).", "Boundary import", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk) == MessageBoxResult.OK)
                        {
                            addBoundary = true;
                        }
                    }
                    else
                    {
                        addBoundary = true;
                    }

                    if (addBoundary)
                    {
                        addLayer(list, boundary);
                    }
                }
            }

            // Released only after all boundaries have been built from the feature set.
            featureSet.Close();
            featureSet.Dispose();

            return list;
        }


        /// <summary>
        /// Converts Z to metres using the source unit before reprojecting. X and Y are passed
        /// unchanged.
        /// </summary>
        public static Vector3 ReprojectPoint(Vector3 xyz, ProjectionInfo startProjection, ProjectionInfo endProjection)
        {
            // Example: a source in feet has Unit.Meters of 0.3048, so a Z of 100 enters the
            // transform as 30.48. Without a unit, Z passes unscaled.
            Double unitScalar = 1.0;
            if (startProjection.Unit != null)
            {
                unitScalar = startProjection.Unit.Meters;
            }

            var xyzOut = DotSpatialReprojectHelpers.Reproject(xyz.X, xyz.Y, xyz.Z * unitScalar, startProjection, endProjection);
            return new Vector3(xyzOut.Item1, xyzOut.Item2, xyzOut.Item3);
        }

        /// <summary>
        /// Z is fixed at zero and discarded, so no unit scaling applies and only X and Y come back.
        /// </summary>
        public static Vector2 ReprojectPoint(Vector2 xy, ProjectionInfo startProjection, ProjectionInfo endProjection)
        {
            var xOut = DotSpatialReprojectHelpers.Reproject(xy.X, xy.Y, 0, startProjection, endProjection);
            return new Vector2(xOut.Item1, xOut.Item2);
        }

        public static List<LayerVariables> ImportDxfAsOverlay(string path, ProjectionInfo piSource, int utmZone, string utmNs)
        {
            // A null document ends the import with null rather than an empty list.
            var doc = DxfDocument.Load(path);
            if (doc == null)
            {
                return null;
            }

            var layers = new List<LayerVariables>();
            var lines = doc.Lines;
            // Only the lightweight polylines are copied into a list, because bulge expansion may
            // replace entries and arcs are appended to it below.
            var lwPolylines = doc.LwPolylines.ToList();
            var polylines = doc.Polylines;
            var circles = doc.Circles;
            var arcs = doc.Arcs;
            var points = doc.Points;
            var texts = doc.Texts;

            // Bulges are expanded before reprojection, so the arc geometry is computed in source
            // units.
            if (lwPolylinesContainsBulge(lwPolylines))
            {
                lwPolylines = convertBulgesToVertexes(lwPolylines);
            }

            ProjectionInfo piUtmTarget = null;

            if (piSource != null)
            {
                // Example: zone 55 with "S" builds "WGS1984UTMZone55S", which is looked up by name
                // among DotSpatial's WGS84 UTM projections.
                var name = "WGS1984UTMZone" + utmZone + utmNs;
                piUtmTarget = KnownCoordinateSystems.Projected.UtmWgs1984.GetProjection(name);

                // Entities are reprojected in place on the loaded document objects. Without a
                // source projection, every entity keeps its raw drawing coordinates.
                foreach (var line in lines)
                {
                    // Line endpoints are 3D, so the Vector3 overload also scales Z by the source
                    // unit.
                    line.StartPoint = ReprojectPoint(line.StartPoint, piSource, piUtmTarget);
                    line.EndPoint = ReprojectPoint(line.EndPoint, piSource, piUtmTarget);
                }

                foreach (var line in lwPolylines)
                {
                    // Polylines whose vertices all have X or Y equal to zero are left in source
                    // coordinates.
                    if (line.Vertexes.Any(v => v.Position.X != 0 && v.Position.Y != 0))
                    {
                        foreach (var vertex in line.Vertexes)
                        {
                            // Lightweight vertices are 2D, so the Vector2 overload is used and no
                            // elevation is carried.
                            vertex.Position = ReprojectPoint(vertex.Position, piSource, piUtmTarget);
                        }
                    }
                }

                foreach (var line in polylines)
                {
                    foreach (var vertex in line.Vertexes)
                    {
                        // Polyline vertices are 3D, so their elevation is scaled by the source
                        // unit like line endpoints.
                        vertex.Position = ReprojectPoint(vertex.Position, piSource, piUtmTarget);
                    }
                }

                foreach (var point in points)
                {
                    point.Position = ReprojectPoint(point.Position, piSource, piUtmTarget);
                }

                foreach (var text in texts)
                {
                    // Text entities are reprojected so that they land with the points in the point
                    // overlay built below.
                    text.Position = ReprojectPoint(text.Position, piSource, piUtmTarget);
                }

                foreach (var arc in arcs)
                {
                    arc.Center = ReprojectPoint(arc.Center, piSource, piUtmTarget);
                    // An arc radius is only scaled by the source unit and is never projected. This
                    // is only correct when the source is already metric-like and roughly conformal
                    // with UTM.
                    var unit = piSource.Unit == null ? 1 : piSource.Unit.Meters;
                    arc.Radius = arc.Radius * unit;
                }
            }

            var filename = Path.GetFileName(path);
            if (filename.EndsWith(".dxf", StringComparison.CurrentCultureIgnoreCase))
            {
                filename = filename.Substring(0, filename.Length - 4);
            }

            // Arcs are sampled after reprojection, so their points are built around the projected
            // centre with the scaled radius. Each result joins lwPolylines and is grouped below by
            // its IsClosed flag.
            foreach (var arc in arcs)
            {
                var startAngle = arc.StartAngle;
                // The sweep is start minus end after normalising both to 0-360. Only its magnitude
                // is used below.
                startAngle = startAngle.NormalizeAngle0To360() - arc.EndAngle.NormalizeAngle0To360();
                // About one segment per 5 degrees, never fewer than 3. Example: a 90-degree sweep
                // gives 18 segments.
                var arcSegments = Math.Max(3, (int) (Math.Abs(startAngle) / 5d));
                // ToPolyline samples the arc into a lightweight polyline with that many segments.
                var lwPolyline = arc.ToPolyline(arcSegments);
                lwPolylines.Add(lwPolyline);
            }

            // Open lw polylines and polylines are grouped with plain lines into one polyline
            // overlay per DXF layer.
            var openPolygonsLines = from l in lwPolylines where l.IsClosed == false select l;
            var openPolygonsPlines = from p in polylines where p.IsClosed == false select p;
            // Casting to EntityObject lets three entity types share one sequence, so GroupBy can
            // bucket them by their Layer.
            var openPolygons = openPolygonsLines.Cast<EntityObject>().Concat(openPolygonsPlines).Concat(lines);


            var closedPolygonsLines = from l in lwPolylines where l.IsClosed select l;
            var closedPolygonsPlines = from p in polylines where p.IsClosed select p;
            var closedPolygons = closedPolygonsLines.Cast<EntityObject>().Concat(closedPolygonsPlines);
            // Grouped by the DXF Layer object, so each DXF layer gives at most one polyline
            // overlay named after it.
            foreach (var layer in openPolygons.GroupBy(p => p.Layer))
            {
                var layerInformation = layer.Key;
                var firstItem = layer.First();
                // A ByLayer colour is resolved from the entity's layer. The result is only taken
                // from the first entity in the group.
                var lineColour = firstItem.Color.IsByLayer ? firstItem.Layer.Color : firstItem.Color;
                // Pure white (255, 255, 255) is swapped for LightGray, and any other colour is
                // copied as RGB. IsActive follows the DXF layer's visibility, so hidden DXF layers
                // import as inactive overlays.
                var polylineOverlay = new PolylineOverlay
                {
                    DisplayName = layerInformation.Name,
                    ShowDistances = false,
                    ShowAngles = false,
                    ShowSlopes = false,
                    LineColor = lineColour.R == 255 && lineColour.G == 255 && lineColour.B == 255 ? Colors.LightGray : Color.FromRgb(lineColour.R, lineColour.G, lineColour.B),
                    IsActive = layerInformation.IsVisible
                };
                // ImportShapes receives the whole group of mixed lines, lightweight polylines and
                // polylines, and the overlay is kept only when it reports shapes.
                if (polylineOverlay.ImportShapes(layer) > 0)
                {
                    layers.Add(polylineOverlay);
                }
            }

            // Closed shapes are first loaded into a temporary polyline overlay. They are then
            // converted into one polygon overlay per DXF layer.
            foreach (var layer in closedPolygons.GroupBy(p => p.Layer))
            {
                var layerInformation = layer.Key;
                var polylineOverlay = new PolylineOverlay();
                if (polylineOverlay.ImportShapes(layer) > 0)
                {
                    // Converts the imported closed shapes into the polyline objects that the
                    // polygon constructor takes. The errors output is not consulted here.
                    var polyLines = polylineOverlay.GetPolylines(out var errors);
                    // count starts at 0 and is read once per overlay, so every closed-shape
                    // overlay is named with "(0)". For example, a layer called Walls gives "Walls
                    // (0)".
                    var count = 0;
                    // Colour comes from the DXF layer, not the entities. So a ByLayer or explicit
                    // entity colour on closed shapes does not change the overlay colour.
                    var polygonOverlay = new PolygonOverlay(polyLines)
                    {
                        DisplayName = string.Format("{0} ({1})", layerInformation.Name, count++),
                        ShowDistances = false,
                        ShowAngles = false,
                        ShowArea = false,
                        LineColor = layerInformation.Color.R == 255 && layerInformation.Color.G == 255 && layerInformation.Color.B == 255 ? Colors.LightGray : Color.FromRgb(layerInformation.Color.R, layerInformation.Color.G, layerInformation.Color.B),
                        IsActive = layerInformation.IsVisible
                    };
                    layers.Add(polygonOverlay);
                }
            }

            // DXF points and texts go into a single overlay named after the first entity's layer.
            var pointShapes = (points.Cast<EntityObject>()).Concat(texts.Cast<EntityObject>());
            // Points and texts are checked together, so a drawing with only text still produces a
            // point overlay.
            if (pointShapes.Any())
            {
                var pointOverlay = new PointOverlay { DisplayName = pointShapes.First().Layer.Name };
                if (pointOverlay.ImportShapes(pointShapes) > 0)
                {
                    layers.Add(pointOverlay);
                }
            }

            // Every produced layer receives the requested UTM zone. The cast assumes each one
            // implements IGeometryLayer.
            foreach (var layer in layers)
            {
                var gpsLayer = layer as IGeometryLayer;
                gpsLayer.UtmZone = utmZone;
                gpsLayer.UtmNs = utmNs;
            }

            // An empty list means the document loaded but no overlay got shapes. Null means the
            // document itself failed to load.
            return layers;
        }

        /// <summary>
        /// Returns at the first nonzero bulge found in any non-null polyline, so only drawings with
        /// arcs pay for the conversion.
        /// </summary>
        private static bool lwPolylinesContainsBulge(IEnumerable<LwPolyline> lwPolylines)
        {
            foreach (var line in lwPolylines.Where(l => l != null))
            {
                if (line.Vertexes.Any(vertex => vertex.Bulge != 0))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The single-polyline overload returns the same object, so each slot gets back its own
        /// polyline, now expanded.
        /// </summary>
        private static List<LwPolyline> convertBulgesToVertexes(List<LwPolyline> lwPolylines)
        {
            for (var i = 0; i < lwPolylines.Count; i++)
            {
                lwPolylines[i] = convertBulgesToVertexes(lwPolylines[i]);
            }

            return lwPolylines;
        }

        /// <summary>
        /// Expands every bulged segment in place. It modifies and returns the same polyline.
        /// </summary>
        private static LwPolyline convertBulgesToVertexes(LwPolyline lwPolyline)
        {
            // A segment needs two vertices, so a null list or a single vertex is returned
            // untouched.
            if (lwPolyline.Vertexes != null && lwPolyline.Vertexes.Count > 1)
            {
                // The bound is re-read each pass because InsertRange grows the list. The last
                // vertex's bulge is never expanded, so a closing bulge on a closed polyline stays
                // a straight segment.
                for (var i = 0; i < lwPolyline.Vertexes.Count - 1; i++)
                {
                    if (lwPolyline.Vertexes[i].Bulge != 0)
                    {
                        var pos1 = lwPolyline.Vertexes[i].Position;
                        var pos2 = lwPolyline.Vertexes[i + 1].Position;
                        // The bulge is read from the segment's start vertex, as DXF stores the
                        // bulge of segment i on vertex i.
                        var bulgeVertexes = calculateBulgePoints(pos1, pos2, lwPolyline.Vertexes[i].Bulge);
                        // The arc points go between vertex i and vertex i + 1, so the original
                        // vertices stay and the curve is approximated between them.
                        lwPolyline.Vertexes.InsertRange(i + 1, bulgeVertexes);
                        // Skips over the inserted points so they are not re-examined. The next
                        // pass then lands on the original end vertex of this segment.
                        i += bulgeVertexes.Count;
                    }
                }
            }

            return lwPolyline;
        }

        /// <summary>
        /// Converts one DXF bulge segment into 20 interior points along its arc. The endpoints pos1
        /// and pos2 are already vertices and are not repeated. Bulge is the tangent of a quarter of
        /// the included angle. Its sign sets the side the arc swings to. Returns an empty list for
        /// zero bulge and for bulge outside (-1, 1], so only arcs up to a semicircle are expanded.
        /// </summary>
        private static List<LwPolylineVertex> calculateBulgePoints(Vector2 pos1, Vector2 pos2, double bulge)
        {
            var points = new List<LwPolylineVertex>();

            if (bulge == 0 || bulge <= -1 || bulge > 1)
            {
                // no calcs
                return points;
            }

            // Chord length between the two endpoints. The example below uses a chord of 10.
            var bulgeLength = GeoCalcs.Distance(new System.Windows.Point(pos1.X, pos1.Y), new System.Windows.Point(pos2.X, pos2.Y));

            // Sagitta (arc height above the chord) = |bulge| * chord / 2. Example: chord 10 and
            // bulge 0.5 give a sagitta of 2.5.
            var lengthFromBaseToMidPoint = Math.Abs(bulge * (bulgeLength / 2));
            // Chord midpoint. Example: pos1 (0, 0) and pos2 (10, 0) give (5, 0).
            var midPoint = new System.Windows.Point(pos1.X + (pos2.X - pos1.X) / 2, pos1.Y + (pos2.Y - pos1.Y) / 2);
            // Circle radius from sagitta s and half-chord h: r = (s² + h²) / (2s). Example: s =
            // 2.5 and h = 5 give r = (6.25 + 25) / 5 = 6.25.
            var radius = (lengthFromBaseToMidPoint * lengthFromBaseToMidPoint + (bulgeLength / 2) * (bulgeLength / 2)) / (2 * lengthFromBaseToMidPoint);

            // The bearing along the chord from pos1 to pos2. It is turned toward the centre before
            // use.
            var bearingToStart = GeoCalcs.Points2Bearing(new System.Windows.Point(pos1.X, pos1.Y), new System.Windows.Point(pos2.X, pos2.Y));
            // -1 for a positive bulge and +1 for a negative one. The same sign turns the chord
            // bearing and sets which way the points step around the centre.
            var bulgeDirection = bulge > 0 ? -1 : 1;
            // Turns the chord bearing 90 degrees toward the arc's centre. Positive bulge turns by
            // -90 and negative bulge by +90.
            bearingToStart = AngleCalcs.AngleAdd(bearingToStart, bulgeDirection * 90);

            // Moving r - s from the chord midpoint reaches the circle centre. Example: 6.25 - 2.5
            // = 3.75. Despite its name, arcMidpoint holds the centre.
            var arcMidpoint = GeoCalcs.MovePoint(midPoint, bearingToStart, radius - lengthFromBaseToMidPoint);

            // Bearings from the centre to each endpoint bound the arc, and the sweep is measured
            // between them.
            var bearingFromMidpointToStart = GeoCalcs.Points2Bearing(arcMidpoint, new System.Windows.Point(pos1.X, pos1.Y));
            var bearingFromMidpointToEnd = GeoCalcs.Points2Bearing(arcMidpoint, new System.Windows.Point(pos2.X, pos2.Y));


            double changeInAngle;
            // A positive bulge sweeps the other way around the centre, so the clockwise difference
            // is complemented to 360.
            if (bulge > 0)
            {
                // Example: a semicircle, where bulge is 1, has endpoint bearings 180 degrees
                // apart, so both formulas give 180 and the step is 180 / 21.
                changeInAngle = 360 - AngleCalcs.DifferenceBetweenAnglesInClockwiseDirection(bearingFromMidpointToStart, bearingFromMidpointToEnd);
            }
            else
            {
                changeInAngle = AngleCalcs.DifferenceBetweenAnglesInClockwiseDirection(bearingFromMidpointToStart, bearingFromMidpointToEnd);
            }

            // A fixed count, so a small arc and a large arc both get 20 interior points, whatever
            // their radius.
            var numberOfInternalPoints = 20;
            // Dividing by 21 spaces the 20 interior points evenly, with equal gaps at both ends.
            // Example: 180 degrees gives about 8.57 degrees per step.
            var changeInAnglePerPoint = changeInAngle / (numberOfInternalPoints + 1);

            for (var j = 0; j < numberOfInternalPoints; j++)
            {
                // The first point sits one step past the start bearing. The last point sits one
                // step short of the end bearing.
                var bearingAlongArc = bearingFromMidpointToStart + bulgeDirection * changeInAnglePerPoint + bulgeDirection * j * changeInAnglePerPoint;
                // Each point is exactly radius from the centre, so all 20 lie on the circle
                // between the endpoints.
                var point = GeoCalcs.MovePoint(arcMidpoint, bearingAlongArc, radius);
                points.Add(new LwPolylineVertex(point.X, point.Y));
            }

            return points;
        }

        public static List<LayerVariables> ImportDxfAsBoundary(string path, ProjectionInfo piSource, int utmZone, string utmNs, bool separateLayers, bool attemptToImportPolyLinesAsPolygons, bool ignoreGeometryValidity, out GeometryValidityErrors geometryValidityErrors)
        {
            // The error starts as None, so the null and empty returns report no error.
            geometryValidityErrors = GeometryValidityErrors.None;
            var doc = DxfDocument.Load(path);
            if (doc == null)
            {
                return null;
            }

            var layers = new List<LayerVariables>();
            var filename = Path.GetFileName(path);
            if (filename.EndsWith(".dxf", StringComparison.CurrentCultureIgnoreCase))
            {
                filename = filename.Substring(0, filename.Length - 4);
            }

            // Only polylines whose first and last vertex positions are equal count as closed.
            // Vertexes[0] throws on a polyline with no vertices.
            var lwPolylines = doc.LwPolylines.Where(p => p.Vertexes[0].Position == p.Vertexes[p.Vertexes.Count - 1].Position).ToList();
            // The same first-equals-last test for 3D polylines, which compares X, Y and Z.
            var polylines = doc.Polylines.Where(p => p.Vertexes[0].Position == p.Vertexes[p.Vertexes.Count - 1].Position).ToList();
            // Only counted in the emptiness test below.
            var circles = doc.Circles.ToList();


            if (attemptToImportPolyLinesAsPolygons)
            {
                // Open shapes with more than two vertices are closed by appending a copy of the
                // first vertex, before the reprojection below.
                var openLWpolylines = doc.LwPolylines.Where(p => p.Vertexes[0].Position != p.Vertexes[p.Vertexes.Count - 1].Position).ToList();
                if (openLWpolylines.Count > 0)
                {
                    for (var i = 0; i < openLWpolylines.Count; i++)
                    {
                        // Two vertices would close into a back-and-forth line with no area, so
                        // only open shapes with three or more vertices are closed.
                        if (openLWpolylines[i].Vertexes.Count > 2)
                        {
                            // The Clone matters. If the same vertex object were added twice, the
                            // reprojection loop below would transform it twice.
                            openLWpolylines[i].Vertexes.Add((LwPolylineVertex) openLWpolylines[i].Vertexes[0].Clone());
                            // The document's own entity is edited and added, so the appended
                            // closing vertex stays on the loaded polyline.
                            lwPolylines.Add(openLWpolylines[i]);
                        }
                    }
                }

                var openPolylines = doc.Polylines.Where(p => p.Vertexes[0].Position != p.Vertexes[p.Vertexes.Count - 1].Position).ToList();
                if (openPolylines.Count > 0)
                {
                    for (var i = 0; i < openPolylines.Count; i++)
                    {
                        if (openPolylines[i].Vertexes.Count > 2)
                        {
                            openPolylines[i].Vertexes.Add((netDxf.Entities.PolylineVertex) openPolylines[i].Vertexes[0].Clone());
                            polylines.Add(openPolylines[i]);
                        }
                    }
                }
            }

            ProjectionInfo piUtmTarget = null;
            if (piSource != null)
            {
                // Built the same way as in the overlay import, for example "WGS1984UTMZone55S".
                var name = "WGS1984UTMZone" + utmZone + utmNs;
                piUtmTarget = KnownCoordinateSystems.Projected.UtmWgs1984.GetProjection(name);

                foreach (var line in lwPolylines)
                {
                    foreach (var vertex in line.Vertexes)
                    {
                        // Only the shapes selected for import are reprojected. Open shapes skipped
                        // above keep their source coordinates.
                        vertex.Position = ReprojectPoint(vertex.Position, piSource, piUtmTarget);
                    }
                }

                foreach (var line in polylines)
                {
                    foreach (var vertex in line.Vertexes)
                    {
                        vertex.Position = ReprojectPoint(vertex.Position, piSource, piUtmTarget);
                    }
                }
            }


            // Circles only affect this emptiness test. No circle is imported below.
            if (lwPolylines.Count == 0 && polylines.Count == 0 && circles.Count == 0)
            {
                return layers;
            }

            // In separate mode, the first invalid shape stops the import and keeps the layers
            // added so far: after an invalid lw polyline, the polylines loop stops at its first
            // shape without checking it. The out parameter reports that first error.
            if (separateLayers)
            {
                // index carries across both entity kinds, so names run on from lightweight
                // polylines into polylines without repeating.
                int index = 1;
                foreach (var polygon in lwPolylines)
                {
                    string name = string.Format("{0} ({1})", filename, index);
                    var boundary = new BoundaryLayerVariables { UtmZone = utmZone, UtmNs = utmNs, DisplayName = name };

                    if (boundary is IImportDxf loader)
                    {
                        // One-item list, so each closed shape becomes its own boundary.
                        if (loader.ImportShapes(new List<LwPolyline> { polygon }) > 0)
                        {
                            if (!ignoreGeometryValidity)
                            {
                                geometryValidityErrors = boundary.IsGeometryValid();
                            }

                            if (geometryValidityErrors != GeometryValidityErrors.None)
                            {
                                break;
                            }

                            // A name carried by the imported boundary replaces the numbered name.
                            if (boundary.MultiBoundary != null && !string.IsNullOrEmpty(boundary.MultiBoundary.BoundaryName))
                            {
                                boundary.DisplayName = boundary.MultiBoundary.BoundaryName;
                            }

                            addLayer(layers, boundary);
                            index++;
                        }
                    }
                }

                // index continues from the lw loop, so names stay unique across both entity kinds.
                foreach (var polygon in polylines)
                {
                    string name = string.Format("{0} ({1})", filename, index);
                    var boundary = new BoundaryLayerVariables { UtmZone = utmZone, UtmNs = utmNs, DisplayName = name };

                    if (boundary is IImportDxf loader)
                    {
                        if (loader.ImportShapes(new List<Polyline> { polygon }) > 0)
                        {
                            if (!ignoreGeometryValidity && geometryValidityErrors == GeometryValidityErrors.None)
                            {
                                geometryValidityErrors = boundary.IsGeometryValid();
                            }

                            if (geometryValidityErrors != GeometryValidityErrors.None)
                            {
                                break;
                            }

                            if (boundary.MultiBoundary != null && !string.IsNullOrEmpty(boundary.MultiBoundary.BoundaryName))
                            {
                                boundary.DisplayName = boundary.MultiBoundary.BoundaryName;
                            }

                            addLayer(layers, boundary);
                            index++;
                        }
                    }
                }
            }
            else
            {
                // This boundary only serves the IImportDxf test. The layers actually added are
                // boundaryLW and boundaryPl.
                var boundary = new BoundaryLayerVariables { UtmZone = utmZone, UtmNs = utmNs, DisplayName = filename };

                // In combined mode, all lw polylines form one layer and all polylines form
                // another. Either layer failing validation throws instead of returning.
                if (boundary is IImportDxf loader)
                {
                    // i numbers the up to two layers. Example: with both kinds present, they are
                    // named "file (1)" and "file (2)".
                    int i = 1;
                    var name = string.Format("{0} ({1})", filename, i);
                    var boundaryLW = new BoundaryLayerVariables { UtmZone = utmZone, UtmNs = utmNs, DisplayName = name };
                    if (boundaryLW is IImportDxf loaderLW && loaderLW.ImportShapes(lwPolylines) > 0)
                    {
                        if (!ignoreGeometryValidity)
                        {
                            geometryValidityErrors = boundaryLW.IsGeometryValid();
                        }

                        if (geometryValidityErrors == GeometryValidityErrors.None)
                        {
                            if (boundaryLW.MultiBoundary != null && !string.IsNullOrEmpty(boundaryLW.MultiBoundary.BoundaryName))
                            {
                                boundaryLW.DisplayName = boundaryLW.MultiBoundary.BoundaryName;
                            }

                            // addLayer may still drop the layer if it has no vertices, but i has
                            // already advanced.
                            addLayer(layers, boundaryLW);
                            // i is only advanced when the lw layer was added, so the polyline
                            // layer reuses "(1)" when there were no lw shapes.
                            i++;
                        }
                        else
                        {
                            // The exception message is the same dialog text
                            // getValidationErrorMessage gives, so callers can show it directly.
                            throw new Exception(getValidationErrorMessage(geometryValidityErrors));
                        }
                    }

                    name = string.Format("{0} ({1})", filename, i);
                    var boundaryPl = new BoundaryLayerVariables { UtmZone = utmZone, UtmNs = utmNs, DisplayName = name };

                    if (boundaryPl is IImportDxf loaderPl)
                    {
                        // An empty polylines list makes the importer report zero, and this layer
                        // is skipped.
                        if (loaderPl.ImportShapes(polylines) > 0)
                        {
                            if (!ignoreGeometryValidity)
                            {
                                geometryValidityErrors = boundaryPl.IsGeometryValid();
                            }

                            if (geometryValidityErrors == GeometryValidityErrors.None)
                            {
                                if (boundaryPl.MultiBoundary != null && !string.IsNullOrEmpty(boundaryPl.MultiBoundary.BoundaryName))
                                {
                                    boundaryPl.DisplayName = boundaryPl.MultiBoundary.BoundaryName;
                                }

                                addLayer(layers, boundaryPl);
                                i++;
                            }
                            else
                            {
                                throw new Exception(getValidationErrorMessage(geometryValidityErrors));
                            }
                        }
                    }
                }
            }


            return layers;
        }

        /// <summary>
        /// Mirrors ImportDxfAsBoundary but produces regions. A named first polygon names the layer.
        /// </summary>
        public static List<LayerVariables> ImportDxfAsRegion(string path, ProjectionInfo piSource, int utmZone, string utmNs, bool separateLayers, bool attemptToImportPolyLinesAsPolygons, bool ignoreGeometryValidity, out GeometryValidityErrors geometryValidityErrors)
        {
            // Mirrors the boundary version step by step, and only the layer type and the naming
            // source differ.
            geometryValidityErrors = GeometryValidityErrors.None;
            var doc = DxfDocument.Load(path);
            if (doc == null)
            {
                return null;
            }

            var layers = new List<LayerVariables>();
            var filename = Path.GetFileName(path);
            if (filename.EndsWith(".dxf", StringComparison.CurrentCultureIgnoreCase))
            {
                filename = filename.Substring(0, filename.Length - 4);
            }

            // Closed means the first and last positions are equal. A polyline with no vertices
            // throws at Vertexes[0].
            var lwPolylines = doc.LwPolylines.Where(p => p.Vertexes[0].Position == p.Vertexes[p.Vertexes.Count - 1].Position).ToList();
            var polylines = doc.Polylines.Where(p => p.Vertexes[0].Position == p.Vertexes[p.Vertexes.Count - 1].Position).ToList();
            var circles = doc.Circles.ToList();


            if (attemptToImportPolyLinesAsPolygons)
            {
                // Open shapes are only considered when the caller asks for polylines to be
                // imported as polygons.
                var openLWpolylines = doc.LwPolylines.Where(p => p.Vertexes[0].Position != p.Vertexes[p.Vertexes.Count - 1].Position).ToList();
                if (openLWpolylines.Count > 0)
                {
                    for (var i = 0; i < openLWpolylines.Count; i++)
                    {
                        if (openLWpolylines[i].Vertexes.Count > 2)
                        {
                            // Cloned so the reprojection loop below transforms the closing vertex
                            // separately from the first one.
                            openLWpolylines[i].Vertexes.Add((LwPolylineVertex) openLWpolylines[i].Vertexes[0].Clone());
                            lwPolylines.Add(openLWpolylines[i]);
                        }
                    }
                }

                var openPolylines = doc.Polylines.Where(p => p.Vertexes[0].Position != p.Vertexes[p.Vertexes.Count - 1].Position).ToList();
                if (openPolylines.Count > 0)
                {
                    for (var i = 0; i < openPolylines.Count; i++)
                    {
                        if (openPolylines[i].Vertexes.Count > 2)
                        {
                            openPolylines[i].Vertexes.Add((netDxf.Entities.PolylineVertex) openPolylines[i].Vertexes[0].Clone());
                            polylines.Add(openPolylines[i]);
                        }
                    }
                }
            }

            ProjectionInfo piUtmTarget = null;
            if (piSource != null)
            {
                var name = "WGS1984UTMZone" + utmZone + utmNs;
                // Looked up by name among DotSpatial's WGS84 UTM projections, for example
                // "WGS1984UTMZone55S".
                piUtmTarget = KnownCoordinateSystems.Projected.UtmWgs1984.GetProjection(name);

                foreach (var line in lwPolylines)
                {
                    foreach (var vertex in line.Vertexes)
                    {
                        vertex.Position = ReprojectPoint(vertex.Position, piSource, piUtmTarget);
                    }
                }

                foreach (var line in polylines)
                {
                    foreach (var vertex in line.Vertexes)
                    {
                        vertex.Position = ReprojectPoint(vertex.Position, piSource, piUtmTarget);
                    }
                }
            }


            // Circles only count toward this emptiness test, and none is turned into a region.
            if (lwPolylines.Count == 0 && polylines.Count == 0 && circles.Count == 0)
            {
                return layers;
            }

            RegionLayerVariables region;

            if (separateLayers)
            {
                // Shared by both loops, so numbering continues from lightweight polylines into
                // polylines.
                var index = 1;
                foreach (var polygon in lwPolylines)
                {
                    var name = string.Format("{0} ({1})", filename, index);
                    region = new RegionLayerVariables { UtmZone = utmZone, UtmNs = utmNs, DisplayName = name };
                    if (region is IImportDxf loader)
                    {
                        // One-item list, so each closed shape becomes its own region.
                        if (loader.ImportShapes(new List<LwPolyline> { polygon }) > 0)
                        {
                            if (!ignoreGeometryValidity)
                            {
                                geometryValidityErrors = region.IsGeometryValid();
                            }

                            if (geometryValidityErrors != GeometryValidityErrors.None)
                            {
                                break;
                            }

                            if (region.Polygons != null && region.Polygons.Count > 0 && !string.IsNullOrEmpty(region.Polygons[0].Name))
                            {
                                region.DisplayName = region.Polygons[0].Name;
                            }

                            addLayer(layers, region);
                            index++;
                        }
                    }
                }

                foreach (var polygon in polylines)
                {
                    var name = string.Format("{0} ({1})", filename, index);
                    region = new RegionLayerVariables { UtmZone = utmZone, UtmNs = utmNs, DisplayName = name };
                    if (region is IImportDxf loader)
                    {
                        if (loader.ImportShapes(new List<Polyline> { polygon }) > 0)
                        {
                            // The None test keeps an error from the first loop. The break that
                            // follows then stops this loop at its first imported shape.
                            if (!ignoreGeometryValidity && geometryValidityErrors == GeometryValidityErrors.None)
                            {
                                geometryValidityErrors = region.IsGeometryValid();
                            }

                            if (geometryValidityErrors != GeometryValidityErrors.None)
                            {
                                break;
                            }

                            if (region.Polygons != null && region.Polygons.Count > 0 && !string.IsNullOrEmpty(region.Polygons[0].Name))
                            {
                                region.DisplayName = region.Polygons[0].Name;
                            }

                            addLayer(layers, region);
                            index++;
                        }
                    }
                }
            }
            else
            {
                // Only used for the IImportDxf test. The layers actually added are regionLW and
                // regionPl.
                region = new RegionLayerVariables { UtmZone = utmZone, UtmNs = utmNs, DisplayName = filename };


                if (region is IImportDxf loader)
                {
                    int i = 1;
                    var name = string.Format("{0} ({1})", filename, i);
                    var regionLW = new RegionLayerVariables { UtmZone = utmZone, UtmNs = utmNs, DisplayName = name };
                    // All lightweight polylines go into one region, validated once as a whole.
                    if (regionLW is IImportDxf loaderLW && loaderLW.ImportShapes(lwPolylines) > 0)
                    {
                        if (!ignoreGeometryValidity)
                        {
                            geometryValidityErrors = regionLW.IsGeometryValid();
                        }

                        if (geometryValidityErrors == GeometryValidityErrors.None)
                        {
                            if (regionLW.Polygons != null && regionLW.Polygons.Count > 0 && !string.IsNullOrEmpty(regionLW.Polygons[0].Name))
                            {
                                regionLW.DisplayName = regionLW.Polygons[0].Name;
                            }

                            addLayer(layers, regionLW);
                            i++;
                        }
                        else
                        {
                            // An invalid combined layer throws instead of returning, so layers
                            // added earlier in this call are not returned.
                            throw new Exception(getValidationErrorMessage(geometryValidityErrors));
                        }
                    }

                    name = string.Format("{0} ({1})", filename, i);
                    var regionPl = new RegionLayerVariables { UtmZone = utmZone, UtmNs = utmNs, DisplayName = name };

                    if (regionPl is IImportDxf loaderPl)
                    {
                        // Every polyline goes into the second region, which is named "(2)" when
                        // the first was added and "(1)" otherwise.
                        if (loaderPl.ImportShapes(polylines) > 0)
                        {
                            if (!ignoreGeometryValidity)
                            {
                                geometryValidityErrors = regionPl.IsGeometryValid();
                            }

                            if (geometryValidityErrors == GeometryValidityErrors.None)
                            {
                                if (regionPl.Polygons != null && regionPl.Polygons.Count > 0 && !string.IsNullOrEmpty(regionPl.Polygons[0].Name))
                                {
                                    regionPl.DisplayName = regionPl.Polygons[0].Name;
                                }

                                addLayer(layers, regionPl);
                                i++;
                            }
                            else
                            {
                                throw new Exception(getValidationErrorMessage(geometryValidityErrors));
                            }
                        }
                    }
                }
            }


            return layers;
        }

        /// <summary>
        /// Counts polygons, lines or points and finds the UTM zones covered. It reprojects to WGS84
        /// when it can. Zones are only reported when coordinates look geographic.
        /// </summary>
        public static SpatialFileInfo GetShapefileInfo(string path)
        {
            // Opened only to count features and find the extent. No layer is built.
            IFeatureSet featureSet = FeatureSet.Open(path);
            bool isLatLon = true;

            ProjectionInfo LL84 = KnownCoordinateSystems.Geographic.World.WGS1984;
            // Reproject rewrites the loaded coordinates into WGS84 degrees, so the extents below
            // are longitude for X and latitude for Y.
            if (featureSet.CanReproject)
            {
                featureSet.Reproject(LL84);
            }
            else if (
                Math.Abs(featureSet.Extent.MaxX) <= 180 &&
                Math.Abs(featureSet.Extent.MinX) <= 180 &&
                Math.Abs(featureSet.Extent.MaxY) <= 90 &&
                Math.Abs(featureSet.Extent.MinY) <= 90
            )
            {
                // Cannot reproject, but looks like it might be Lat/Lon coords
            }
            else
            {
                // Cannot reproject, and it does not look like it is Lat/Lon coords; cannot reliably detect UTM zone
                isLatLon = false;
            }

            // LatLonCoordinates is reported as true even when isLatLon ends up false.
            var info = new SpatialFileInfo { LatLonCoordinates = true };

            // Start at opposite extremes, so the first vertex seen sets all four bounds.
            double minX = double.MaxValue;
            double maxX = double.MinValue;
            double minY = double.MaxValue;
            double maxY = double.MinValue;
            // Local function that captures the four bounds, so the polygon and non-polygon
            // branches share one update rule.
            void updateMinMax(double x, double y)
            {
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }

            if (featureSet.FeatureType == FeatureType.Polygon)
            {
                List<System.Windows.Point> pointList = new List<System.Windows.Point>();
                foreach (var shape in featureSet.ShapeIndices) // each feature
                {
                    if (isLatLon)
                    {
                        // Each part is one ring, so a feature with an outer ring and two holes has
                        // three parts.
                        foreach (var part in shape.Parts) // might contain an outer boundary and holes etc
                        {
                            // The list is reused and cleared for each ring, so the winding test
                            // sees only that ring's points.
                            pointList.Clear();
                            foreach (var vertex in part)
                            {
                                updateMinMax(vertex.X, vertex.Y);
                                pointList.Add(new System.Windows.Point(vertex.X, vertex.Y));
                            }

                            // Counts clockwise rings as outer polygons. Single-part shapes always
                            // count, so holes are skipped whatever their winding.
                            if (pointList.WindingIsClockwise() || shape.Parts.Count <= 1)
                            {
                                info.PolygonCount++;
                            }
                        }
                    }
                }
            }
            else
            {
                IFeatureList features = null;
                // The same retry as in the overlay import, guarding the first read of Features
                // against an ArgumentException.
                RunWith.RetryOn<ArgumentException>(() =>
                {
                    features = featureSet.Features;
                });

                int count = 0;
                foreach (var feature in features)
                {// each feature
                    // Non-geographic data is still counted but adds nothing to the extent.
                    if (isLatLon)
                    {
                        foreach (var vertex in feature.Coordinates) // might contain an outer boundary and holes etc
                        {
                            updateMinMax(vertex.X, vertex.Y);
                        }
                    }

                    ++count;
                }

                // Every type other than Polygon and Line, MultiPoint included, is counted as
                // points.
                if (featureSet.FeatureType == FeatureType.Line)
                {
                    info.LineCount = count;
                }
                else
                {
                    info.PointCount = count;
                }
            }

            // When coordinates are not geographic, UtmZones is left null rather than set to an
            // empty list.
            if (isLatLon)
            {
                info.UtmZones = getUtmZonesCovered(minX, maxX, minY, maxY);
            }

            return info;
        }


        /// <summary>
        /// Only outer rings, line coordinates and points feed the extent. With no coordinates, the
        /// extent stays at ±double.MaxValue and is still passed on.
        /// </summary>
        public static SpatialFileInfo GetKmlInfo(string path)
        {
            var kml = LoadKml(path);
            // The ?. operator makes a null KmlFile return null too, alongside a missing root.
            if (kml?.Root == null)
            {
                return null;
            }

            var elements = kml.Root.Flatten();
            var info = new SpatialFileInfo { LatLonCoordinates = true };

            // Coordinates are chained lazily with Concat and only enumerated once, in the min/max
            // loop below.
            var allCoords = Enumerable.Empty<Vector>();
            var polygons = elements.OfType<Polygon>().ToList();
            // Every polygon counts, even one without an outer ring. Only outer rings with
            // coordinates feed the extent, so holes never widen it.
            info.PolygonCount = polygons.Count;
            foreach (var polygon in polygons)
            {
                var boundary = polygon.OuterBoundary;
                if (boundary?.LinearRing != null)
                {
                    allCoords = allCoords.Concat(boundary.LinearRing.Coordinates);
                }
            }

            var lineStrings = elements.OfType<LineString>().ToList();
            info.LineCount = lineStrings.Count;
            foreach (var lineString in lineStrings)
            {
                if (lineString?.Coordinates != null)
                {
                    allCoords = allCoords.Concat(lineString.Coordinates);
                }
            }

            var pointsList = elements.OfType<Point>().ToList();
            info.PointCount = pointsList.Count;
            // Points without a coordinate still count in PointCount but add nothing to the extent.
            allCoords = allCoords.Concat(pointsList.Where(p => p?.Coordinate != null).Select(p => p.Coordinate));

            double minX = double.MaxValue;
            double maxX = double.MinValue;
            double minY = double.MaxValue;
            double maxY = double.MinValue;
            foreach (var coord in allCoords)
            {
                // KML stores longitude and latitude, mapped here to X and Y to match the zone
                // calculation.
                double x = coord.Longitude;
                double y = coord.Latitude;
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }

            // Called without a lat/lon check, since KML coordinates are geographic.
            info.UtmZones = getUtmZonesCovered(minX, maxX, minY, maxY);

            return info;
        }


        /// <summary>
        /// Circles add only their lower-left corner (centre minus radius) to the extent. UTM zones
        /// are only filled in when the extent's centre lies within lat/lon range.
        /// </summary>
        public static SpatialFileInfo GetDxfInfo(string path)
        {
            var converter = new CoordsConvert();
            var doc = DxfDocument.Load(path);
            // UtmZones starts as an empty list, so a drawing in projected units returns an empty
            // list rather than null.
            var info = new SpatialFileInfo {
                LatLonCoordinates = true,
                LineCount = 0,
                PolyLineCount = 0,
                CircleCount = 0,
                UtmZones = new List<string>()
            };

            double minX = double.MaxValue;
            double maxX = double.MinValue;
            double minY = double.MaxValue;
            double maxY = double.MinValue;
            void updateMinMax(double x, double y)
            {
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }
            // netDxf has separate 2D and 3D vector types. These wrappers drop Z so both feed the
            // same extent.
            void updateMinMax2(Vector2 point) {
                updateMinMax(point.X, point.Y);
            }
            void updateMinMax3(Vector3 point) {
                updateMinMax(point.X, point.Y);
            }

            // Line endpoints feed the extent, and LineCount is the number of line entities.
            var lines = doc.Lines.ToList();
            info.LineCount += lines.Count;
            foreach (var line in lines)
            {
                updateMinMax3(line.StartPoint);
                updateMinMax3(line.EndPoint);
            }

            var lwPolylines = doc.LwPolylines.ToList();
            // Lightweight and 3D polylines share PolyLineCount. For example, two of each give 4.
            info.PolyLineCount += lwPolylines.Count;
            foreach (var vertex in lwPolylines.SelectMany(l => l.Vertexes))
            {
                updateMinMax2(vertex.Position);
            }

            var polylines = doc.Polylines.ToList();
            info.PolyLineCount += polylines.Count;
            foreach (var vertex in polylines.SelectMany(l => l.Vertexes))
            {
                updateMinMax3(vertex.Position);
            }

            var circles = doc.Circles.ToList();
            info.CircleCount += circles.Count;
            foreach (var circle in circles)
            {
                double x = circle.Center.X - circle.Radius;
                double y = circle.Center.Y - circle.Radius;
                updateMinMax(x, y);
            }

            var points = doc.Points.ToList();
            // Assigned rather than added to, since points are the only source of the point count.
            info.PointCount = points.Count;
            foreach (var point in points)
            {
                updateMinMax3(point.Position);
            }

            // The test uses the extent's centre. For example, a box from (-200, 0) to (200, 0)
            // centres on (0, 0) and still passes.
            if (IsLatLon(new System.Windows.Point((minX + maxX) / 2, (minY + maxY) / 2)))
            {
                info.UtmZones = getUtmZonesCovered(minX, maxX, minY, maxY);
            }

            return info;
        }


        /// <summary>
        /// The first two numeric fields of each line are taken as X and Y. Lines are split on
        /// comma, space, tab or semicolon, and lines that do not parse are skipped. Parsing uses
        /// the current culture.
        /// </summary>
        public static SpatialFileInfo GetCsvInfo(string path)
        {
            string[] lines;
            try
            {
                // Any read error, such as a missing or locked file, ends up as the same "file is
                // empty" exception below.
                lines = File.ReadAllLines(path);
            }
            catch
            {
                lines = null;
            }
            if (lines == null || lines.Length == 0)
            {
                throw new ExceptionTelemetryIgnored("file is empty");
            }

            var info = new SpatialFileInfo();
            double minX = double.MaxValue;
            double maxX = double.MinValue;
            double minY = double.MaxValue;
            double maxY = double.MinValue;
            bool isLatLon = true;
            bool anyValidLines = false;

            foreach (var line in lines)
            {
                // Blank lines are skipped before splitting, so they never count as invalid rows.
                if (string.IsNullOrEmpty(line))
                {
                    continue;
                }
                // Consecutive separators give empty fields. So "1.5,  2.5" splits into "1.5", "",
                // "" and "2.5", field 1 fails to parse, and the line is skipped.
                var items = line.Split(new char[] { ',', ' ', '\t', ';' });
                double x;
                double y;
                // A header row such as "Easting,Northing" fails to parse and is skipped, so files
                // with or without a header both work.
                if (items.Length >= 2 && double.TryParse(items[0], out x) && double.TryParse(items[1], out y))
                {
                    anyValidLines = true;
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                    // One out-of-range point marks the whole file as not geographic, for example
                    // an easting of 500000.
                    if (x < -180 || x > 180 || y < -90 || y > 90)
                    {
                        isLatLon = false;
                    }
                }
            }
            if (minX < -180 || maxX > 180 || minY < -90 || maxY > 90)
            {
                isLatLon = false;
            }

            // Checked after the loop, so a file of only headers or text throws rather than
            // returning extents still at their starting extremes.
            if (!anyValidLines)
            {
                throw new ExceptionTelemetryIgnored("Could not find any valid coordinates in the CSV file?");
            }

            // Zones are computed even when the data is not lat/lon.
            info.UtmZones = getUtmZonesCovered(minX, maxX, minY, maxY);
            info.LatLonCoordinates = isLatLon;
            return info;
        }

        public static SpatialFileInfo GetPctxyzInfo(string path)
        {
            PctXyzList importer = XYZPointHelpers.LoadPctXyzList(path);
            var info = new SpatialFileInfo();
            // The zone comes from the loaded list's own UtmZone and UtmNS, not from coordinates.
            // Example: 55 and "S" give "55S".
            string utmZone = importer.UtmZone.ToString() + importer.UtmNS;
            info.UtmZones = new List<String>() { utmZone };
            info.PointCount = importer.XYZPoints.Count;
            info.LineCount = 0;
            info.PolygonCount = 0;
            return info;
        }

        /// <summary>
        /// Lists every zone from the min corner to the max corner for the min corner's hemisphere.
        /// If the corners differ in hemisphere, the list is repeated for the other one. Example:
        /// zones 55 to 56 crossing the equator give 55S, 56S, 55N, 56N.
        /// </summary>
        private static List<string> getUtmZonesCovered(double minX, double maxX, double minY, double maxY)
        {
            // Each corner is converted on its own, so the west and east zones bound the loop. If
            // zone1 is greater than zone2, the loop adds nothing and the list comes back empty.
            int zone1 = CoordsConvert.GetUtmZone(minY, minX);
            // The min corner is the southern one, so northSouth1 is the southern hemisphere
            // whenever the box reaches below the equator.
            string northSouth1 = CoordsConvert.GetUtmNS(minY, minX);
            int zone2 = CoordsConvert.GetUtmZone(maxY, maxX);
            string northSouth2 = CoordsConvert.GetUtmNS(maxY, maxX);
            var zones = new List<string>();
            for (int i = zone1; i <= zone2; i++)
            {
                zones.Add(i.ToString() + northSouth1);
            }

            if (northSouth1 != northSouth2)
            {
                for (int i = zone1; i <= zone2; i++)
                {
                    zones.Add(i.ToString() + northSouth2);
                }
            }

            return zones;
        }

        /// <summary>
        /// When pointList is given, it replaces reading the file for polyline and point layers.
        /// path then only supplies the display name.
        /// </summary>
        public static List<LayerVariables> ImportCsvAsOverlay(string path, int utmZone, string utmNs, CsvType csvType, double? polylineWidth, List<XYZPoint> pointList = null)
        {
            var layers = new List<LayerVariables>();
            var filename = Path.GetFileName(path);
            // Both extensions are four characters long. For example, "survey.TXT" becomes
            // "survey".
            if (filename.EndsWith(".csv", StringComparison.CurrentCultureIgnoreCase) || filename.EndsWith(".txt", StringComparison.CurrentCultureIgnoreCase))
            {
                filename = filename.Substring(0, filename.Length - 4);
            }

            // A csvType outside the three handled values creates no layer and returns an empty
            // list.
            if (csvType == CsvType.Polyline)
            {
                var polylineOverlay = new PolylineOverlay { DisplayName = filename, ShowDistances = false, ShowAngles = false };
                // A width switches the line to real-unit thickness. A null width leaves the
                // overlay's default thickness settings.
                if (polylineWidth != null)
                {
                    polylineOverlay.UseRealUnitWidth = true;
                    polylineOverlay.LineThickness = (double)polylineWidth;
                }

                (polylineOverlay as IGeometryLayer).UtmZone = utmZone;
                (polylineOverlay as IGeometryLayer).UtmNs = utmNs;
                if (polylineOverlay is IImportCsv loader)
                {
                    if (pointList == null)
                    {
                        if (loader.ImportShapes(path) > 0)
                        {
                            layers.Add(polylineOverlay);
                        }
                    }
                    else
                    {
                        if (loader.ImportShapes(pointList) > 0)
                        {
                            layers.Add(polylineOverlay);
                        }
                    }
                }
            }
            else if (csvType == CsvType.Point)
            {
                var pointOverlay = new PointOverlay { DisplayName = filename };
                (pointOverlay as IGeometryLayer).UtmZone = utmZone;
                (pointOverlay as IGeometryLayer).UtmNs = utmNs;
                if (pointOverlay is IImportCsv loaderPoint)
                {
                    if (pointList == null)
                    {
                        if (loaderPoint.ImportShapes(path) > 0)
                        {
                            layers.Add(pointOverlay);
                        }
                    }
                    else
                    {
                        if (loaderPoint.ImportShapes(pointList) > 0)
                        {
                            layers.Add(pointOverlay);
                        }
                    }
                }
            }
            else if (csvType == CsvType.Polygon)
            {
                var polygonOverlay = new PolygonOverlay { DisplayName = filename, ShowDistances = false, ShowAngles = false, ShowArea = false };
                (polygonOverlay as IGeometryLayer).UtmZone = utmZone;
                (polygonOverlay as IGeometryLayer).UtmNs = utmNs;
                // The polygon branch always imports from the file and ignores pointList.
                if (polygonOverlay is IImportCsv loader && loader.ImportShapes(path) > 0)
                {
                    layers.Add(polygonOverlay);
                }
            }

            return layers;
        }

        public static List<LayerVariables> ImportPctxyzAsOverlay(string path, int utmZone, string utmNs, CsvType csvType, double? polylineWidth)
        {
            var layers = new List<LayerVariables>();
            var filename = Path.GetFileName(path);
            if (filename.EndsWith(".pctxyz", StringComparison.CurrentCultureIgnoreCase))
            {
                // Seven characters is the length of ".pctxyz".
                filename = filename.Substring(0, filename.Length - 7);
            }

            // Same type switch as the CSV import, but every branch reads the file through
            // ImportPctxyzShapes.
            if (csvType == CsvType.Polyline)
            {
                var polylineOverlay = new PolylineOverlay { DisplayName = filename, ShowDistances = false, ShowAngles = false };
                if (polylineWidth != null)
                {
                    polylineOverlay.UseRealUnitWidth = true;
                    polylineOverlay.LineThickness = (double)polylineWidth;
                }

                (polylineOverlay as IGeometryLayer).UtmZone = utmZone;
                (polylineOverlay as IGeometryLayer).UtmNs = utmNs;
                // Kept only when the reader reports shapes, so an unreadable or empty file yields
                // an empty list.
                if (polylineOverlay is IImportPctxyz loader && loader.ImportPctxyzShapes(path) > 0)
                {
                    layers.Add(polylineOverlay);
                }
            }
            else if (csvType == CsvType.Point)
            {
                var pointOverlay = new PointOverlay { DisplayName = filename };
                (pointOverlay as IGeometryLayer).UtmZone = utmZone;
                (pointOverlay as IGeometryLayer).UtmNs = utmNs;
                if (pointOverlay is IImportPctxyz loader && loader.ImportPctxyzShapes(path) > 0)
                {
                    layers.Add(pointOverlay);
                }
            }
            else if (csvType == CsvType.Polygon)
            {
                var polygonOverlay = new PolygonOverlay { DisplayName = filename, ShowDistances = false, ShowAngles = false, ShowArea = false };
                (polygonOverlay as IGeometryLayer).UtmZone = utmZone;
                (polygonOverlay as IGeometryLayer).UtmNs = utmNs;
                if (polygonOverlay is IImportPctxyz loader && loader.ImportPctxyzShapes(path) > 0)
                {
                    layers.Add(polygonOverlay);
                }
            }

            return layers;
        }



        /// <summary>
        /// Builds at most one point overlay from a multiplane benchmark file, named after the file
        /// with ".txt" removed.
        /// </summary>
        public static List<LayerVariables> ImportMultiplaneBenchmarksAsOverlay(string path, int utmZone, string utmNs)
        {
            var layers = new List<LayerVariables>();
            var filename = Path.GetFileName(path);
            if (filename.EndsWith(".txt", StringComparison.CurrentCultureIgnoreCase))
            {
                filename = filename.Substring(0, filename.Length - 4);
            }

            var pointOverlay = new PointOverlay { DisplayName = filename};
            (pointOverlay as IGeometryLayer).UtmZone = utmZone;
            (pointOverlay as IGeometryLayer).UtmNs = utmNs;
            // Benchmark points are read straight from the file by the overlay's own reader, and
            // the overlay is kept only when some were read.
            if (pointOverlay != null && pointOverlay.ImportMultiplaneBenchmarkPoints(path) > 0)
            {
                layers.Add(pointOverlay);
            }
            
            return layers;
        }


        /// <summary>
        /// Builds at most one polyline overlay of section lines from a field-level XML file.
        /// </summary>
        public static List<LayerVariables> ImportFieldLevelXmlSectionLinesAsOverlay(string path, int utmZone, string utmNs)
        {
            var layers = new List<LayerVariables>();
            var filename = Path.GetFileName(path);
            if (filename.EndsWith(".xml", StringComparison.CurrentCultureIgnoreCase))
            {
                filename = filename.Substring(0, filename.Length - 4);
            }

            // LineThickness is set to 1, and distance and angle labels are off for the imported
            // section lines.
            var polylineOverlay = new PolylineOverlay { DisplayName = filename, ShowDistances = false, ShowAngles = false, LineThickness = 1 };
            polylineOverlay.UtmZone = utmZone;
            polylineOverlay.UtmNs = utmNs;
            if (polylineOverlay.ImportFieldLevelXmlSectionLines(path)>0)
            {
                layers.Add(polylineOverlay);
            }

            return layers;
        }

        /// <summary>
        /// Inclusive bounds, so (180, 90) counts as lat/lon. Small projected coordinates near the
        /// origin also pass.
        /// </summary>
        public static bool IsLatLon(System.Windows.Point point)
        {
            return point.X >= -180 && point.X <= 180 && point.Y >= -90 && point.Y <= 90;
        }
        #endregion

        /// <summary>
        /// Result of the Get*Info probes. Counts a probe does not fill stay 0, and UtmZones can be
        /// null when the shapefile probe finds non-geographic data.
        /// </summary>
        public class SpatialFileInfo
        {
            public int PointCount { get; set; }
            public int LineCount { get; set; }
            /// <summary>
            /// Only the DXF probe sets this count, adding lightweight and 3D polylines together.
            /// </summary>
            public int PolyLineCount { get; set; }
            public int CircleCount { get; set; }
            public int PolygonCount { get; set; }
            /// <summary>
            /// Zone strings such as "55S", produced by getUtmZonesCovered or by the pctxyz probe.
            /// </summary>
            public List<string> UtmZones { get; set; }
            /// <summary>
            /// The CSV probe sets this from its range test. The shapefile, KML and DXF probes
            /// always set it to true.
            /// </summary>
            public bool LatLonCoordinates { get; set; }
        }
    }
}
