using System.Collections.Generic;
using System.ComponentModel;
using ControlLayerManagement.Models;
using DotSpatial.Projections;

namespace ControlGradeDesign {
   /// <summary>
   /// Base for file readers. The UTM fields cache detection results, and a zone of -1 means not yet
   /// detected.
   /// </summary>
   public abstract class ElevationsReader : IElevationsReader {
      protected int _utmZone = -1;
      protected bool _utmDetected = false;
      protected string _utmZoneNs;
      /// <summary>
      /// The number of UTM zones the data covers, as returned by GetUtmZone.
      /// </summary>
      protected int _utmZonesSpan;

      public abstract List<LayerVariables> GetElevations(string path, int targetUtmZone = -1, string targetUtmNs=null, ProgressChangedEventHandler progressCallback = null, double pixelSize = 2d);

      public abstract List<LayerVariables> GetElevations(string path, ProjectionInfo projection,
         int utmZone = -1, string utmNs=null, ProgressChangedEventHandler progressCallback = null, double pixelSize = 2d);

      public abstract int GetUtmZone(string filename, out int utmZone, out string utmNs, 
         ProjectionInfo existingProjection = null);
   }
}
