/*
 * Holds the settings and results of shifting an elevation surface: the X and Y shift distances,
 * the chosen surface among the active ones, and the shifted raster the editor produces. Setters go
 * through setValue. The altitude range starts at sentinel values that make the shift computation
 * fall back to the raster's own statistics. Assigning a new elevation collection picks a surface
 * at once.
 */
using System.Linq;
using System.Windows;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;


using MapLib;
using ControlLayerManagement.Models;


namespace ControlOverlays
{
  public class ShiftLayerData : LayerVariables
  {
    public const string MAPPER_ID_PREFIX = "ShiftLayerOverlay";

    private double _shiftByX = 0.0;
    private double _shiftByY = 0.0;
    private bool _outputNewSurface = true;
    private LayerVariablesCollection _elevations;
    private ElevationLayerVariables _surfaceLayer;
    private RasterStoreFast _resultRasterStore;
    private string _mapperId = null;
    private bool _canApply = true;
    private double _temporaryOpacity = 100;
    private double _altitudeMin = double.MaxValue;  // the initial altitudes should be outside the range
    private double _altitudeMax = double.MinValue;  // of entered or calculated values to force recalculation

    public ShiftLayerData()
    {
      OverlayEditor.InitializeProperties(this, "ShiftByX", "ShiftByY", "OutputNewSurface", "TemporaryOpacity");
    }

    public double ShiftByX
    {
      get { return _shiftByX; }
      set { setValue(ref _shiftByX, value, "ShiftByX"); }
    }
    public double ShiftByY
    {
      get { return _shiftByY; }
      set { setValue(ref _shiftByY, value, "ShiftByY"); }
    }
    public bool OutputNewSurface
    {
      get { return _outputNewSurface; }
      set { setValue(ref _outputNewSurface, value, "OutputNewSurface"); }
    }
    public bool CanApply
    {
      get { return _canApply; }
      set { setValue(ref _canApply, value, "CanApply"); }
    }
    public double TemporaryOpacity
    {
      get { return _temporaryOpacity; }
      set { setValue(ref _temporaryOpacity, value, "TemporaryOpacity"); }
    }

    public LayerVariablesCollection Elevations
    {
      get { return _elevations; }
      set
      {
        // A surface is chosen only when setValue returns true, taking the selected active surface
        // or else the first active one.
        if (setValue(ref _elevations, value, "Elevations"))
        {
          this.SurfaceLayer = GetSelectedOrFirstActiveSurface(this.ActiveSurfaces);
        }
      }
    }
    public List<ElevationLayerVariables> ActiveSurfaces
    {
      get
      {
        // Rebuilt on every read from Elevations, so Elevations must be set first; only active real
        // surfaces are kept.
        return Elevations.Cast<ElevationLayerVariables>().Where(l => l.IsActiveRealSurface).ToList();
      }
    }

    public ElevationLayerVariables SurfaceLayer
    {
      get { return _surfaceLayer; }
      set { setValue(ref _surfaceLayer, value, "SurfaceLayer"); }
    }

    public RasterStoreFast ResultRasterStore
    {
      get { return _resultRasterStore; }
      set { setValue(ref _resultRasterStore, value, "ResultRasterStore"); }
    }

    /// <summary>
    /// Not written to XML, so a loaded layer keeps the sentinel and its coloring range comes from
    /// the raster statistics.
    /// </summary>
    [XmlIgnore]
    public double AltitudeMin
    {
      get { return _altitudeMin; }
      set { setValue(ref _altitudeMin, value, "AltitudeMin"); }
    }
    
    [XmlIgnore]
    public double AltitudeMax
    {
      get { return _altitudeMax; }
      set { setValue(ref _altitudeMax, value, "AltitudeMax"); }
    }

    [XmlIgnore]
    public override string MapperId
    {
      // Without an explicit id the map id is the prefix plus Id, so Id 3 gives
      // "ShiftLayerOverlay3".
      get { return _mapperId ?? MAPPER_ID_PREFIX + this.Id.ToString(); }
      set { _mapperId = value; }
    }

    /// <summary>
    /// No thumbnail is drawn for this layer.
    /// </summary>
    protected override BitmapSource CreateThumbview(int width, int height)
    {
      return null;
    }

    /// <summary>
    /// Returns the first selected surface in list order, or else the first surface, and null for a
    /// null or empty list.
    /// </summary>
    public static ElevationLayerVariables GetSelectedOrFirstActiveSurface(List<ElevationLayerVariables> surfaces)
    {
      ElevationLayerVariables surface = null;
      if (surfaces != null && surfaces.Count > 0)
      {
        foreach (var s in surfaces)
        {
          if (s.IsSelected)
          {
            surface = s;
            break;
          }
        }

        if (surface == null)
          surface = surfaces[0];
      }
      return surface;
    }
  }
}
