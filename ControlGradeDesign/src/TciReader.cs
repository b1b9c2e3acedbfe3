/*
 * Reads a TCI file into map layers: its raster surfaces become elevation layers tagged by surface
 * type, and project data stored as XML in the document info yields region, boundary, contour,
 * drain and marker layers. The load runs once and is cached in _layers, which GetElevations and
 * GetUtmZone share, so the path given on later calls is ignored. The zone comes from the first
 * elevation layer's grid and is kept in the base fields. Regions are built by cutting a hull of
 * the grid's non-null cells along the stored split lines.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using ControlLayerManagement.Models;
using CommonLib.HelperCode;
using CommonLib.HelperCode.IO;
using ControlOverlays.Models;
using DotSpatial.Projections;
using MapLib;
using VelroRa.HelperCode;
using VelroRa.HelperCode.FileComponents;
using VectorStructures.Boundaries;

namespace ControlGradeDesign {
   public class TciReader :ElevationsReader {
      /// <summary>
      /// Null until the first load, and left null when the layer list can't be read, so a later
      /// call tries again.
      /// </summary>
      private List<LayerVariables> _layers;

      public override List<LayerVariables> GetElevations(string path, int utmZone=-1, string utmNs=null, ProgressChangedEventHandler progressCallback=null, double pixelSize=2d) {
         if (_layers == null)
            _layers = LoadLayers(path);

         return _layers;
      }

      public override List<LayerVariables> GetElevations(string path, ProjectionInfo projection, int targetUtmZone=-1,
         string targetUtmNs=null, ProgressChangedEventHandler progressCallback = null, double pixelSize = 2d) {
         return null;
      }

      public override int GetUtmZone(string filename, out int utmZone, out string utmNs,
         ProjectionInfo existingProjection = null) {

         // Outs are set from the cached fields first so they are defined on every return; before
         // detection they are -1 and null.
         utmZone = _utmZone;
         utmNs = _utmZoneNs;

         //Already detected
         if (_utmDetected)
            return _utmZonesSpan;

         if (_layers == null)
            _layers = LoadLayers(filename);

         if (_layers != null) {

            foreach (var layer in _layers) {
               if (layer is ElevationLayerVariables eLayer) {

                  // The first elevation layer decides the zone. With no elevation layer the flag
                  // stays false and the call returns 0 with the zone still -1.
                  utmZone = eLayer.GridLayer.UtmZone;
                  utmNs = eLayer.GridLayer.UtmNS;

                  _utmZone = utmZone;
                  _utmZoneNs = utmNs;
                  _utmZonesSpan = 1;
                  _utmDetected = true;

                  break;
               }
            }
         }
         

         return _utmZonesSpan;
      }

      /// <summary>
      /// Checks run in order: layer list, document info error, format name, version entry. Only a
      /// missing layer list returns null; the others throw.
      /// </summary>
      public List<LayerVariables> LoadLayers(string filename) {
         List<LayerVariables> res = new List<LayerVariables>();

         List<ILayerPreviewInfo> layers = TordaraLayerList.GetAllLayers(filename);
         if (layers == null) {
            return null;
         }

         TordaraDocumentInfo tordaraInfo = TordaraRead.ReadTordaraDocumentInfoSection(filename, out string readDocInfoError);
         SerializableGridLayer mainElevationGrid = null;
         SerializableGridLayer designElevationGrid = null;

         if (readDocInfoError.Length > 0) {
            throw new Exception("Problem in reading TCI file: " + readDocInfoError);
         }

         if (tordaraInfo.FormatName != "PCT LorvaLio Image") {
            throw new Exception("Problem in reading TCI file: unsupported file type");
         }

         // A file is accepted only if its custom data carries a "LorvaLio Version" entry; the
         // value itself is not checked.
         if (tordaraInfo.CustomData == null || tordaraInfo.CustomData.Count <= 0 ||
               tordaraInfo.CustomData.Count(s => s.Name == "LorvaLio Version") <= 0) {
            throw new Exception("Problem in reading TCI file: no version information available");
         }

         // The same XML is read twice: with every occurrence of the type name rewritten so it
         // parses as the V2 type (zone, boundaries, contours, drains, labels), and as written for
         // the regions.
         LorvaLioProjectVariablesV2_JustWhatsSerialised tcV2 =
            FileIoHelpers.DeserializeFromString<LorvaLioProjectVariablesV2_JustWhatsSerialised>(
               tordaraInfo.CustomXml.Replace("LorvaLioProjectVariables", "LorvaLioProjectVariablesV2"));

         LorvaLioProjectVariables tcProjectVariables = FileIoHelpers.DeserializeFromString<LorvaLioProjectVariables>(tordaraInfo.CustomXml);


         string readDataError = string.Empty;

         // Preview entries of any other type are skipped silently.
         foreach (ILayerPreviewInfo layer in layers) {
            if (layer is TordaraLayerPreviewInfo info) {
               string name = info.LayerDisplayName;
               if (string.IsNullOrEmpty(name))
                  name = info.LayerName;
               if (string.IsNullOrEmpty(name))
                  name = "Elevations";

               // Names match case-insensitively; an unknown name shows a message and skips that
               // layer rather than failing the load.
               switch (info.LayerName.ToUpperInvariant()) {
                  case "ELEVATION SURFACE":
                  case "DESIGN SURFACE":
                  case "CUT/FILL SURFACE":
                  case "NUMBER OF PASSES":
                  case "ELEVATION AS APPLIED SURFACE":
                  case "CUT/FILL AS APPLIED SURFACE":
                     break;
                  default:
                     MessageBox.Show($"Problem in reading TCI file: Unrecognized layer type - {info.LayerName}");
                     continue;
               }

               var rasterStore = TordaraRead.GetRasterStoreFromTordara(filename, info.LayerIndex, info.CompressionMethod, out readDataError);

               // readDataError is set by each layer read, so any error from one
               // layer stops the load.
               if (!string.IsNullOrWhiteSpace(readDataError)) {
                  throw new Exception("Problem in reading TCI file: " + readDataError);
               }

               // This call sets a type from the data units; the switch below overrides it by layer
               // name.
               ElevationLayerVariables eLayer = TordaraReader.LoadLayerFromRasterStore(rasterStore, name);

               // Only the elevation and design surfaces are kept as grids for the region hull and
               // contour extent; if two layers share a name, the later one wins.
               switch (info.LayerName.ToUpperInvariant()) {
                  case "ELEVATION SURFACE":
                     eLayer.SurfaceType = SurfaceType.OriginalSurface;
                     mainElevationGrid = eLayer.GridLayer;
                     break;
                  case "ELEVATION AS APPLIED SURFACE":
                     eLayer.SurfaceType = SurfaceType.OriginalSurface;
                     break;
                  case "DESIGN SURFACE":
                     eLayer.SurfaceType = SurfaceType.DesignSurface;
                     designElevationGrid = eLayer.GridLayer;
                     break;
                  case "CUT/FILL SURFACE":
                     eLayer.SurfaceType = SurfaceType.DifferenceSurface;
                     break;
                  case "CUT/FILL AS APPLIED SURFACE":
                     eLayer.SurfaceType = SurfaceType.DifferenceSurface;
                     break;
                  case "NUMBER OF PASSES":
                     eLayer.SurfaceType = SurfaceType.NumberOfPasses;
                     break;
               }

               eLayer.SourceFile = filename;

               res.Add(eLayer);
            }
         }

         // The zone comes from the project data, not from the grids, and is stamped on every
         // vector layer below.
         int utmZone = tcV2.UtmZone;
         string utmNs = tcV2.UtmNS;

         var regions = tcProjectVariables.Regions;
         if (regions != null && regions.Any()) {

            var mins = tcProjectVariables.Regions[0].SplitSourceCenter;


            // Regions are built only when the first region's split center lies more than 0.01 from
            // the origin on either axis; for example (0.005, 0) adds no region layer.
            if (Math.Abs(mins.X) > 0.01 || Math.Abs(mins.Y) > 0.01) {
               RegionLayerVariables regionLayer = new RegionLayerVariables {
                  DisplayName = "Regions",
                  UtmZone = utmZone,
                  UtmNs = utmNs
               };

               //Regenerate min and max
               var nonNullConvexHull = GridHelpers.GetGridNonNullConvexHull(mainElevationGrid?.Grid ?? designElevationGrid.Grid, 
                  mainElevationGrid?.Envelope ?? designElevationGrid.Envelope, 
                  mainElevationGrid?.NullValue ?? designElevationGrid.NullValue);

               // The hull comes from the main elevation grid, or from the design grid when there
               // is no main grid.
               regionLayer.Initialize(nonNullConvexHull);

               //Split it up to smaller bits
               int splitsCount = tcProjectVariables.Regions.Count - 1;

               Point pointA, pointB;
               // Intersection points from every cut gather here and are passed to
               // SyncVertexInsertions only after all cuts.
               List<EdgeIntersectionPoint> cuttings = new List<EdgeIntersectionPoint>();

               // N regions take N-1 cuts; for 3 regions, steps 0 and 1. The first cut splits the
               // one starting polygon; later cuts pick the polygon whose extent center lies
               // nearest the stored split center.
               for (int i = 0; i < splitsCount; i++) {
                  var cutCenter = GetCutInfo(tcProjectVariables.Regions, i, out pointA, out pointB);
                  var polygon = i == 0 ? regionLayer.Polygons[0] : FindPolygonByExtentCenter(regionLayer, cutCenter);
                  var newPolygons = regionLayer.CutPolygon(polygon, pointA, pointB, true, cuttings);

                  // A null result leaves the polygon unsplit and in place.
                  if (newPolygons != null) {
                     regionLayer.Polygons.Remove(polygon);

                     foreach (var poly in newPolygons) {
                        regionLayer.Polygons.Add(poly);
                     }
                  }
               }

               RegionLayerVariables.SyncVertexInsertions(cuttings, regionLayer.Polygons);

               res.Add(regionLayer);
            }
         }

         // Each stored boundary gets its own layer holding one SingleBoundary.
         if (tcV2.Boundaries != null && tcV2.Boundaries.Any()) {
            foreach (var boundaryInfo in tcV2.Boundaries) {
               BoundaryLayerVariables bLayer = new BoundaryLayerVariables {
                  DisplayName = boundaryInfo.Name,
                  UtmZone = utmZone,
                  UtmNs = utmNs,
                  MultiBoundary = new MultiBoundary {
                     Boundaries = new List<SingleBoundary>(),
                     UtmZone = utmZone,
                     UtmNs = utmNs
                  }
               };

               var boundary = boundaryInfo.Points.Select(p => p.ToPoint()).ToList();

               SingleBoundary polygon =
                  new SingleBoundary() {Boundary = boundary, UtmZone = utmZone, UtmNs = utmNs};

               bLayer.MultiBoundary.Boundaries.Add(polygon);

               res.Add(bLayer);
            }
         }

         // When a contour collection is present the old-style data is not read, even if the
         // collection has no contours.
         if (tcV2.ContourCollection != null) {
            //New style contours
            var contours = tcV2.ContourCollection.Contours;
            if (contours != null && contours.Any()) {
               var lines = contours.Select(c => c.Line.ToArray()).ToList();

               var grid = mainElevationGrid ?? designElevationGrid;
               // The base point is the center of the grid envelope, or of the extent of all
               // contour points when no grid exists; an envelope at X 100 with width 50 gives 125.
               var extent = grid?.Envelope ?? lines.SelectMany(c => c).GetExtent();

               // Values are merged across contours: highest start elevation, mean interval and
               // mean minimum size; smoothing is 0 here but 10 for the old style.
               ContourLinesOverlay contourLayer = new ContourLinesOverlay() {
                  DisplayName = "Contours",
                  UtmZone = utmZone,
                  UtmNs = utmNs,
                  BasePointUtm = new Point(extent.X + extent.Width / 2d, extent.Y + extent.Height / 2d),
                  LabelsType = ContourLabelType.Altitude,
                  ContourElevations = contours.Select(c => c.Elevation).ToList(),
                  Contours = lines,
                  StartElevation = contours.Max(c => c.StartElevation),
                  VerticalInterval = contours.Average(c => c.VerticalInterval),
                  SmoothStrength = 0,
                  DPTolerance = 4,
                  MinContourSize = contours.Average(c => c.MinContourSize),
                  VellezoStyleLabelling = true
               };

               res.Add(contourLayer);
            }
         } else {
            //Old style contours
            var contours = tcV2.ObsoleteContours;
            var lines = contours?.Lines;
            if (lines != null && lines.Any()) {
               var grid = mainElevationGrid ?? designElevationGrid;
               var extent = grid?.Envelope ?? lines.SelectMany(l => l).GetExtent();

               ContourLinesOverlay contourLayer = new ContourLinesOverlay() {
                  DisplayName = "Contours",
                  UtmZone = utmZone,
                  UtmNs = utmNs,
                  BasePointUtm = new Point(extent.X + extent.Width / 2d, extent.Y + extent.Height / 2d),
                  LabelsType = ContourLabelType.Altitude,
                  ContourElevations = contours.Elevations,
                  Contours = lines,
                  StartElevation = contours.StartElevation,
                  VerticalInterval = contours.VerticalInterval,
                  SmoothStrength = 10,
                  DPTolerance = 4,
                  MinContourSize = 30,
                  VellezoStyleLabelling = true
               };

               res.Add(contourLayer);
            }
         }


         if (tcV2.Drains != null && tcV2.Drains.Count > 0) {
            foreach (var drain in tcV2.Drains) {
               PolylineOverlay layer = new PolylineOverlay() {
                  DisplayName = drain.Name,
                  UtmZone = utmZone,
                  UtmNs = utmNs,
                  ShowDistances = false,
                  ShowAngles = false,
                  ShowSlopes = false,
                  UseRealUnitWidth = false
               };

               // Profile heights are used only when their count equals the point count; otherwise
               // the polyline has vertices and no values.
               bool valuesAvailable = drain.DrainProfile != null && drain.DrainProfile.Count == drain.Points.ToList().Count;
               int step = 0;
               foreach (var point in drain.Points) {
                  layer.Vertices.Add(point.ToPoint());
                  if (valuesAvailable) {
                     // Each vertex takes the Y of the profile point at the same index.
                     layer.Values.Add(drain.DrainProfile[step].Y);
                  }

                  step++;
               }

               // The vertices form one polyline starting at vertex 0.
               layer.PolylineIndices.Add(0);
               res.Add(layer);
            }
         }

         // All point labels go into one "Markers" layer. The value (height) of each label is kept as
         // its locked value.
         if (tcV2.PointLabels != null && tcV2.PointLabels.Count > 0) {
            PointOverlay layer = new PointOverlay() {
               DisplayName = "Markers",
               UtmZone = utmZone,
               UtmNs = utmNs,
            };

            foreach (var pointLabel in tcV2.PointLabels) {
               ControlOverlays.Models.PointLabel item = new ControlOverlays.Models.PointLabel() {
                  Location = pointLabel.Location,
                  Label = pointLabel.Label,
                  Value = pointLabel.Value,
                  ValueIsLocked = true
               };

               layer.AddItem(item);
            }

            res.Add(layer);
         }

         return res;
      }

      /// <summary>
      /// Returns the split center of the first region whose SplitStep equals step, with its two cut
      /// points as outs; when none matches, all three are (0,0).
      /// </summary>
      public Point GetCutInfo(IEnumerable<Region> regions, int step, out Point pointA, out Point pointB) {
         pointA = new Point(0, 0);
         pointB = new Point(0, 0);

         foreach (var region in regions) {
            if (region.SplitStep == step) {
               pointA = region.PointA;
               pointB = region.PointB;

               return region.SplitSourceCenter;
            }
         }

         return new Point(0, 0);
      }

      /// <summary>
      /// Returns the polygon which has a center of its extents closest to center point
      /// </summary>
      public RegionPolygon FindPolygonByExtentCenter(RegionLayerVariables regionLayer, Point center) {
         // Starting at MaxValue lets the first polygon be taken; with no polygons the result is
         // null.
         double distSquared = double.MaxValue;
         RegionPolygon result = null;
         


         foreach (var polygon in regionLayer.Polygons) {
            polygon.GetExtent(regionLayer.Vertices, out double minX, out double minY, out double maxX, out double maxY);

            var cx = (minX + maxX) / 2;
            var cy = (minY + maxY) / 2;

            var dx = center.X - cx;
            var dy = center.Y - cy;

            // Squared distances keep the same ordering as real distances without a square root.
            var dSquared = dx * dx + dy * dy;

            // A strict comparison keeps the earlier polygon on ties.
            if (dSquared < distSquared) {
               distSquared = dSquared;
               result = polygon;
            }
         }


         return result;
      }
   }
}
