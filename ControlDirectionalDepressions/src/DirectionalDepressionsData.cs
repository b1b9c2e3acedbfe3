/*
 * Holds the settings and results of a directional depressions overlay: smoothing steps, slope
 * direction, strip width, sign convention and whether to export a surface, plus the computed
 * raster, its bitmap and UTM zone fields. Each setter raises a property-changed notification that
 * the editor listens to, so a new smoothing step count drops its cached grid and a new opacity
 * restyles the map layer. GetActiveRealSurfaces supplies the project elevation layers the editor
 * builds its source surface from.
 */
using ControlLayerManagement.Models;
using MapLib;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;

namespace ControlDirectionalDepressions
{
  public class DirectionalDepressionsData : LayerVariables
  {
    /// <summary>
    /// Joined with the layer Id to form the default MapperId, so an Id whose text is 7 gives
    /// "DirectionalDepressionsOverlay7".
    /// </summary>
    public const string MAPPER_ID_PREFIX = "DirectionalDepressionsOverlay";

    private GradeDesignProjectVariables.ProjectVariables _projVars;
    private int _preprocessingSmoothingSteps;
    private double _slopeDirection;
    private double _planeStripWidth = 2;
    private bool _calculateAbovePlaneAsPositive;
    private bool _outputSurfaceLayer = true;
    private RasterStore _resultRasterStore;
    private WriteableBitmap _resultBitmap;
    private int _utmZone;
    private string _utmZoneNs = "S";

    private string _mapperId;

    public DirectionalDepressionsData()
    {
      // Registers the names of the properties the overlay editor exposes; Opacity is among them
      // even though this class inherits it rather than declaring it.
      ControlOverlays.OverlayEditor.InitializeProperties(
        this,
        "OutputSurfaceLayer","PreprocessingSmoothingSteps","Opacity","SlopeDirection","PlaneStripWidth","CalculateAbovePlaneAsPositive");
    }

    public GradeDesignProjectVariables.ProjectVariables ProjVars
    {
      get => _projVars;
      set
      {
        if (_projVars != value)
        {
          _projVars = value;
          OnPropertyChanged("ProjVars");
        }
      }
    }

    public int PreprocessingSmoothingSteps
    {
      get => _preprocessingSmoothingSteps;
      set
      {
        // The equality guard means assigning the same count raises nothing, so the editor keeps
        // its cached smoothed grid; any new value makes it discard the grid and rebuild it on the
        // next update.
        if (_preprocessingSmoothingSteps != value)
        {
          _preprocessingSmoothingSteps = value;
          OnPropertyChanged("PreprocessingSmoothingSteps");
        }
      }
    }

    public double SlopeDirection
    {
      get => _slopeDirection;
      set
      {
        if (_slopeDirection != value)
        {
          _slopeDirection = value;
          OnPropertyChanged("SlopeDirection");
        }
      }
    }

    public double PlaneStripWidth
    {
      get => _planeStripWidth;
      set
      {
        if (_planeStripWidth != value)
        {
          _planeStripWidth = value;
          OnPropertyChanged("PlaneStripWidth");
        }
      }
    }

    public bool CalculateAbovePlaneAsPositive
    {
      get => _calculateAbovePlaneAsPositive;
      set
      {
        if (_calculateAbovePlaneAsPositive != value)
        { 
          _calculateAbovePlaneAsPositive = value;
          OnPropertyChanged("CalculateAbovePlaneAsPositive");
        }
      }
    }

    /// <summary>
    /// Unlike the properties above, this and the following setters raise a notification even when
    /// the value is unchanged.
    /// </summary>
    public bool OutputSurfaceLayer
    {
      get => _outputSurfaceLayer;
      set
      {
        _outputSurfaceLayer = value;
        OnPropertyChanged("OutputSurfaceLayer");
      }
    }

    public RasterStore ResultRasterStore
    {
      get => _resultRasterStore;
      set
      {
        _resultRasterStore = value;
        OnPropertyChanged("ResultRasterStore");
      }
    }

    public WriteableBitmap ResultBitmap
    {
      get => _resultBitmap;
      set
      {
        _resultBitmap = value;
        OnPropertyChanged("ResultBitmap");
      }
    }

    public int UtmZone
    {
      get => _utmZone;
      set
      {
        _utmZone = value;
        OnPropertyChanged("UtmZone");
      }
    }

    public string UtmNs
    {
      get => _utmZoneNs;
      set
      {
        _utmZoneNs = value;
        OnPropertyChanged("UtmNs");
      }
    }

    /// <summary>
    /// Excluded from XML serialization, so after loading it is rebuilt from the prefix and Id the
    /// first time it is read.
    /// </summary>
    [XmlIgnore]
    public override string MapperId
    {
      get
      {
        if (_mapperId == null)
          _mapperId = MAPPER_ID_PREFIX + Id.ToString();
        return _mapperId;
      }
      set
      {
        _mapperId = value;
      }
    }

    protected override System.Windows.Media.Imaging.BitmapSource CreateThumbview(int width, int height)
    {
      return null;
    }

    /// <summary>
    /// Casts every project elevation layer to ElevationLayerVariables, so an element of another
    /// type throws InvalidCastException, then keeps only active real surfaces; a null ProjVars
    /// throws NullReferenceException.
    /// </summary>
    public List<ElevationLayerVariables> GetActiveRealSurfaces()
    {
      return ProjVars.ElevationLayers.Cast<ElevationLayerVariables>()
        .Where(l => l.IsActiveRealSurface)
        .ToList();
    }
  }
}
