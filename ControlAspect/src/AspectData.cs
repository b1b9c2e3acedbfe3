/*
 * Holds the settings and results of one aspect overlay and reports each change through
 * OnPropertyChanged so a listening editor can react. The editor reads PreprocessingSmoothingSteps
 * before each calculation, stores the finished raster and bitmap back in ResultRasterStore and
 * ResultBitmap, and asks GetActiveRealSurfaces for the project's active surfaces.
 */
using MapLib;
using Mapper;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using ControlLayerManagement.Models;
using ControlOverlays;
using GradeDesignProjectVariables;

namespace ControlAspect {
  public class AspectData : LayerVariables {
    public const string MAPPER_ID_PREFIX = "AspectOverlay";

    private ProjectVariables _projVars;
    private int _preprocessingSmoothingSteps = 5;
    private bool _outputSurfaceLayer = true;
    private RasterStore _resultRasterStore;
    private WriteableBitmap _resultBitmap;
    private int _utmZone;
    private string _utmZoneNs = "S";
    private string _mapperId;

    public AspectData () {

      OverlayEditor.InitializeProperties (this, new [] { nameof (OutputSurfaceLayer), nameof (PreprocessingSmoothingSteps),
                                                         nameof (Opacity) });
    }

    public ProjectVariables ProjVars {
      get => _projVars;
      set {
        if (_projVars != value) {
          _projVars = value;
          OnPropertyChanged (nameof (ProjVars));
        }
      }
    }

    public int PreprocessingSmoothingSteps {
      get => _preprocessingSmoothingSteps;
      set {
        // The value is compared first so that setting the same step count raises no notification
        // and so starts no new calculation.
        if (_preprocessingSmoothingSteps != value) {
          _preprocessingSmoothingSteps = value;
          OnPropertyChanged (nameof (PreprocessingSmoothingSteps));
        }
      }
    }

    public bool OutputSurfaceLayer {
      get => _outputSurfaceLayer;
      set {
        _outputSurfaceLayer = value;
        OnPropertyChanged (nameof (OutputSurfaceLayer));
      }
    }

    public RasterStore ResultRasterStore {
      get => _resultRasterStore;
      set {
        _resultRasterStore = value;
        OnPropertyChanged (nameof (ResultRasterStore));
      }
    }

    public WriteableBitmap ResultBitmap {
      get => _resultBitmap;
      set {
        _resultBitmap = value;
        OnPropertyChanged (nameof (ResultBitmap));
      }
    }

    public int UtmZone {
      get => _utmZone;
      set {
        _utmZone = value;
        OnPropertyChanged (nameof (UtmZone));
      }
    }

    public string UtmNs {
      get => _utmZoneNs;
      set {
        _utmZoneNs = value;
        OnPropertyChanged (nameof (UtmNs));
      }
    }


    /// <summary>
    /// Not serialized, so after loading the id is rebuilt from the prefix and Id on first read.
    /// </summary>
    [XmlIgnore]
    public override string MapperId {
      get {
        // Built once and cached, so a later change of Id has no effect unless the setter stores
        // null, which makes the next read rebuild it.
        if (_mapperId == null) {
          _mapperId = MAPPER_ID_PREFIX + Id.ToString ();
        }

        return _mapperId;
      }
      set => _mapperId = value;
    }

    protected override BitmapSource CreateThumbview (int width, int height) { return null; }

    /// <summary>
    /// ProjVars must be set first; Cast throws if any elevation layer is not an
    /// ElevationLayerVariables, and the result is a new list that may be empty.
    /// </summary>
    public List<ElevationLayerVariables> GetActiveRealSurfaces () { return ProjVars.ElevationLayers.Cast<ElevationLayerVariables> ().Where (l => l.IsActiveRealSurface).ToList (); }

  } // class
}
