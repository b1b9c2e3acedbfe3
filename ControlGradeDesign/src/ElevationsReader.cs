/*
 * Abstract base for readers that load a file into map layers and find the UTM zone it lies in.
 * Subclasses supply two reading overloads and zone detection, and use the protected fields to keep
 * a zone once found so later calls reuse it. ReadElevationsAndOtherStuffIntoLayers runs zone
 * detection before reading, then stamps the requested number format on each elevation grid
 * returned.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using MapLib;
using ControlLayerManagement.Models;
using DotSpatial.Projections;

namespace ControlGradeDesign {
   public abstract class ElevationsReader : IElevationsReader {
      /// <summary>
      /// -1 marks no zone known; _utmDetected, not this value, decides whether detection is
      /// skipped.
      /// </summary>
      protected int _utmZone = -1;
      protected bool _utmDetected = false;
      protected string _utmZoneNs;
      /// <summary>
      /// Number of zones the data spans; the readers shown set it to 1 once a zone is found and
      /// return it from GetUtmZone.
      /// </summary>
      protected int _utmZonesSpan;

      public abstract List<LayerVariables> GetElevations(string path, int targetUtmZone = -1, string targetUtmNs=null, ProgressChangedEventHandler progressCallback = null, double pixelSize = 2d);

      public abstract List<LayerVariables> GetElevations(string path, ProjectionInfo projection,
         int utmZone = -1, string utmNs=null, ProgressChangedEventHandler progressCallback = null, double pixelSize = 2d);

      public abstract int GetUtmZone(string filename, out int utmZone, out string utmNs, 
         ProjectionInfo existingProjection = null);

      /// <summary>
      /// Detects the file's zone first (readers fix their zone there), then reads through the
      /// projection overload when a projection is given and the plain one otherwise. A zone of 0
      /// or less takes the file's own.
      /// </summary>
      public virtual List<LayerVariables> ReadElevationsAndOtherStuffIntoLayers(string path, SerializableGridLayer.GridStringFormats floatingPointPrecision, int utmZone, string utmNs, ProjectionInfo projection, double pixelSize, ProgressChangedEventHandler progressCallback, CancellationToken cancellationToken) {
         GetUtmZone(path, out int fileZone, out string fileNs, projection);
         if (utmZone <= 0) {
            utmZone = fileZone;
            utmNs = fileNs;
         }
         // Cancellation is checked only between steps, so a read already under way runs to its
         // end.
         cancellationToken.ThrowIfCancellationRequested();
         var layers = projection != null
            ? GetElevations(path, projection, utmZone, utmNs, progressCallback, pixelSize)
            : GetElevations(path, utmZone, utmNs, progressCallback, pixelSize);
         cancellationToken.ThrowIfCancellationRequested();
         // A null result is walked as an empty sequence; layers that are not elevation layers keep
         // their own format.
         foreach (var layer in layers?.OfType<ElevationLayerVariables>() ?? Enumerable.Empty<ElevationLayerVariables>()) {
            if (layer.GridLayer != null) layer.GridLayer.GridStringFormat = floatingPointPrecision;
         }
         return layers;
      }
   }
}
