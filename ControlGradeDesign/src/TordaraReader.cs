/*
 * Reads a TORDARA raster file, turning each listed layer into an elevation layer and caching the
 * list in _layers for both GetElevations and GetUtmZone. Zone detection takes the first elevation
 * layer's grid zone and stores it in the base fields. The static LoadLayerFromRasterStore, which
 * TciReader also calls, converts feet to meters and picks a surface type from the data units.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using DotSpatial.Projections;
using MapLib;
using VelroRa.HelperCode;

namespace ControlGradeDesign {
   /// <summary>
   /// Reads a plain TORDARA raster file, turning every layer into an elevation layer.
   /// </summary>
   public class TordaraReader : ElevationsReader {
      /// <summary>
      /// Null until the first call; the path passed on later calls is ignored.
      /// </summary>
      private List<LayerVariables> _layers;

      public override List<LayerVariables> GetElevations(string path, int utmZone=-1, string utmNs=null, ProgressChangedEventHandler progressCallback = null, double pixelSize = 2d) {
         if (_layers == null)
            _layers = loadLayers(path);

         return _layers;
      }

      public override List<LayerVariables> GetElevations(string path, ProjectionInfo projection, int targetUtmZone=-1,
         string targetUtmNs=null, ProgressChangedEventHandler progressCallback = null, double pixelSize = 2d) {
         return null;
      }

      public override int GetUtmZone(string filename, out int utmZone, out string utmNs, 
         ProjectionInfo existingProjection = null) {

         // Outs take the cached values first, -1 and null before detection.
         utmZone = _utmZone;
         utmNs = _utmZoneNs;

         //Already detected
         if (_utmDetected)
            return _utmZonesSpan;

         if (_layers == null)
            _layers = loadLayers(filename);

         if (_layers != null) {

            foreach (var layer in _layers) {
               if (layer is ElevationLayerVariables eLayer) {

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
      /// Returns an empty list, not null, when the file lists no layers; an error reading any one
      /// layer throws and nothing is cached.
      /// </summary>
      private List<LayerVariables> loadLayers(string filename) {
         List<LayerVariables> res = new List<LayerVariables>();

         var layers = TordaraLayerList.GetAllLayers(filename);
         if (layers != null && layers.Count > 0) {
            foreach (var layer in layers) {
               var elevationLayer = LoadLayerFromRasterStore(layer);
               elevationLayer.SourceFile = filename;

               res.Add(elevationLayer);
            }
         }

         return res;
      }

      public static ElevationLayerVariables LoadLayerFromRasterStore(ILayerPreviewInfo info) {
         string error;
         RasterStoreFast rasterStore = TordaraRead.GetRasterStoreFromTordara((TordaraLayerPreviewInfo)info, out error);


         // An empty error string means the read succeeded.
         if (!string.IsNullOrEmpty(error)) {
            throw new Exception(error);
         }

         string name = info.LayerDisplayName;
         if (string.IsNullOrEmpty(name))
            name = info.LayerName;
         if (string.IsNullOrEmpty(name))
            name = "Elevations";

         return LoadLayerFromRasterStore(rasterStore, name);
      }

      public static ElevationLayerVariables LoadLayerFromRasterStore(RasterStoreFast rasterStore, string name = null) {
         if (rasterStore == null) {
            throw new Exception("Failed to read raster data from TORDARA file.");
         }

         //If the type is not explicitly set, then treat it as main
         SurfaceType type = SurfaceType.OriginalSurface;
         // Null units become empty and are upper-cased so the checks below ignore case.
         string units = (rasterStore.DataUnits ?? string.Empty).ToUpperInvariant();

         //In some early versions of the file export, data unit was named 'ft' instead of 'feet'
         if (units == "FEET" || units == "FT") {
            //Convert to meters just in case
            ElevationLayerVariables.ConvertToMeters(rasterStore, units);
            // After conversion the layer reports meters, so it stays an original surface.
            units = "METERS";
         }

         // Any other non-empty unit is taken as pass counts; for example "m" stays an original
         // surface while any unit outside the listed ones becomes NumberOfPasses. Empty or UNKNOWN
         // units stay original.
         if (units != "METERS" && units != "METRES" && units != "M" && units != "UNKNOWN" && !string.IsNullOrEmpty(units)) {
            type = SurfaceType.NumberOfPasses;
         }

         ElevationLayerVariables eLayer = new ElevationLayerVariables(rasterStore) {
            DisplayName = name ?? "Elevations",
            DataUnits = units,
            SurfaceType = type
         };

         return eLayer;
      }
   }
}
