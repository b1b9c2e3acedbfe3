/*
 * Holds a wheel-track layer's settings, its chosen source layer and surface, the built track lines
 * and the last result raster and bitmap, and raises a property change for each so listeners can
 * react. ProjVars, SourceLayer, TrackDepth, TrackWidth and SelectedSurface notify only when the
 * new value differs, while TrackLines, the result fields and the UTM fields notify on every
 * assignment. SourcePolyline and SourceABLines are typed views of the single SourceLayer field.
 * Both surface lookups read ProjVars, so it must be set before either is called.
 */
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using GradeDesignProjectVariables;
using MapLib;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;

namespace ControlWheelTracks
{
   /// <summary>
   /// Layer settings and results for the wheel track tool, plus the surface lookups used to choose
   /// and clip tracks.
   /// </summary>
   public class WheelTracksData : LayerVariables
   {
      public const string MAPPER_ID_PREFIX = "WheelTracksOverlay";
      /// <summary>
      /// Defaults of 0.1 depth and 2 width are in map units; the width is used as a radius, so the
      /// carved band is twice as wide.
      /// </summary>
      private double _trackDepth = .1d;
      private ProjectVariables _projVars;
      private double _trackWidth = 2d;
      private LayerVariables _sourceLayer;
      private List<TrackLine> _trackLines;
      private ElevationLayerVariables _selectedSurface;
      private RasterStore _resultRasterStore;
      private WriteableBitmap _resultBitmap;
      private int _utmZone;
      private string _utmZoneNs = "S";
      private string _mapperId;

      public WheelTracksData()
      {
         // Only TrackWidth and TrackDepth are registered here; the other properties raise
         // PropertyChanged but are not in this list.
         ControlOverlays.OverlayEditor.InitializeProperties(this, new string[] { "TrackWidth", "TrackDepth" });
      }


      public ProjectVariables ProjVars
      {
         get
         {
            return this._projVars;
         }
         set
         {
            // Assigning the same value again raises no notification.
            if (this._projVars != value)
            {
               this._projVars = value;
               this.OnPropertyChanged("ProjVars");
            }
         }
      }

      public LayerVariables SourceLayer
      {
         get
         {
            return this._sourceLayer;
         }
         set
         {
            if (this._sourceLayer != value)
            {
               this._sourceLayer = value;
               this.OnPropertyChanged("SourceLayer");
            }
         }

      }

      public PolylineOverlay SourcePolyline
      {
         get
         {
            // The as cast gives null when the source layer is another type, so a caller can test
            // which kind of source was chosen.
            return (this._sourceLayer as PolylineOverlay); 
         }
      }
      public ABLinesOverlay SourceABLines
      {
         get
         {
            return (this._sourceLayer as ABLinesOverlay); 
         }
      }
      public double TrackDepth
      {
         get => this._trackDepth;
         set
         {
            // The comparison is exact, so any different double value notifies, however small the
            // difference.
            if (this._trackDepth != value)
            {
               this._trackDepth = value;
               this.OnPropertyChanged("TrackDepth");
            }
         }
      }

      public double TrackWidth
      {
         get => this._trackWidth;
         set
         {
            if (this._trackWidth != value)
            {
               this._trackWidth = value;
               this.OnPropertyChanged("TrackWidth");
            }
         }
      }

      /// <summary>
      /// Always raises change notification, even when the value is the same, because callers reset
      /// it to null to make the tracks rebuild.
      /// </summary>
      public List<TrackLine> TrackLines
      {
         get => this._trackLines;
         set
         {
            this._trackLines = value;
            this.OnPropertyChanged("TrackLines");
         }
      }

      public ElevationLayerVariables SelectedSurface
      {
         get
         {
            return this._selectedSurface;
         }
         set
         {
            if (this._selectedSurface != value)
            {
               this._selectedSurface = value;
               this.OnPropertyChanged("SelectedSurface");
            }
         }
      }

      public RasterStore ResultRasterStore
      {
         get => this._resultRasterStore;
         set
         {
            // There is no equality check, so assigning null again still raises the notification.
            this._resultRasterStore = value;
            this.OnPropertyChanged("ResultRasterStore");
         }
      }

      public WriteableBitmap ResultBitmap
      {
         get => this._resultBitmap;
         set
         {
            this._resultBitmap = value;
            this.OnPropertyChanged("ResultBitmap");
         }
      }

      public int UtmZone
      {
         get => this._utmZone;
         set
         {
            this._utmZone = value;
            this.OnPropertyChanged("UtmZone");
         }
      }

      public string UtmNs
      {
         get => this._utmZoneNs;
         set
         {
            this._utmZoneNs = value;
            this.OnPropertyChanged("UtmNs");
         }
      }

      /// <summary>
      /// Derived from Id on first read, so it is not serialized.
      /// </summary>
      [XmlIgnore]
      public override string MapperId
      {
         get
         {
            if (this._mapperId == null)
            {
               // Once built, the id is kept even if Id changes later, unless the setter replaces
               // it.
               this._mapperId = WheelTracksData.MAPPER_ID_PREFIX + this.Id.ToString();
            }
            return this._mapperId;
         }

         set => this._mapperId = value;
      }

      protected override System.Windows.Media.Imaging.BitmapSource CreateThumbview(int width, int height)
      {
         return null;
      }
      
      public List<ElevationLayerVariables> GetActiveRealSurfaces()
      {
         // Throws if ProjVars is unset, and Cast throws if any elevation layer is not an
         // ElevationLayerVariables.
         return (from l in this.ProjVars.ElevationLayers.Cast<ElevationLayerVariables>() where l.IsActiveRealSurface select l).ToList();
      }
      /// <summary>
      /// With no surface selected, returns the first active real surface that has an elevation at
      /// the point; otherwise only the selected surface is tried. Null when no surface covers the
      /// point.
      /// </summary>
      public double? GetSurfaceUnder(Point point, out ElevationLayerVariables surfaceUnder)
      {
         surfaceUnder = null;
         double? elevation;
         elevation = null;
         // Without a selection, layers are tested for IsActive and the OriginalSurface type
         // directly, not through IsActiveRealSurface.
         if (this.SelectedSurface == null)
         {
            // Layers are tried in ProjVars order, and the loop stops at the first one that returns
            // an elevation, so earlier layers win where surfaces overlap.
            foreach (ElevationLayerVariables layer in this.ProjVars.ElevationLayers)
            {
               if (layer.IsActive && layer.SurfaceType == SurfaceType.OriginalSurface)
               {
                  elevation = layer.GetElevation(point, true);
                  if (elevation != null)
                  {
                     surfaceUnder = layer;
                     break;
                  }
               }
            }
         }
         else
         {
            // With a selection, no other surface is tried, even when the selected one does not
            // cover the point.
            elevation = this.SelectedSurface.GetElevation(point, true);
            if (elevation != null)
            {
               surfaceUnder = this.SelectedSurface;
            }
         }
         // A null elevation always comes with a null surfaceUnder, so callers can test either one
         // to learn that no surface was found.
         return elevation;
      }
   }
}
