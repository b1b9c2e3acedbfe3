/*
 * Holds the state of a contour bank overlay layer: contour sets that each own a start line, stop
 * lines shared by all sets, the chosen elevation surface, and the water (hydraulics) settings, all
 * exposed as change-notifying properties. The vertex-editing methods treat the selected set's
 * start line and every stop line as one flat run of indices, with start-line vertices first and
 * then each stop line in list order. Selecting a contour set rewires event handlers, so that edits
 * to its selected contour's sweep line either refresh the editor's profile indicators or redraw a
 * temporary guide layer in OverlayLayers. For water, PackagePathsForHydraulics orients each
 * contour's left and right paths, UpdateRainfallAccumulations runs flow accumulation on a
 * size-limited grid, and FindHomesForRainfallAccumulations hands the resulting areas back to the
 * contours. Several members cast Editor to ContourBankEditor, so they expect that editor to be
 * attached before they run.
 */
using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using MapLib;
using MapLib.Design_Tools;
using Mapper;
using ControlOverlays.ContoursTool.ContourModels;
using ControlOverlays.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Xml.Serialization;
using SurfaceLib.HelperCode;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;


namespace ControlOverlays
{
  public class ContourBankData : LayerVariables, IGeometryLayer
  {
    /// <summary>
    /// Joined with Id in MapperId to build the default mapper id.
    /// </summary>
    public const string MAPPER_ID_PREFIX = "ContourBankOverlay";

    public ObservableCollection<ContourSet> ContourSets { get; set; } = new ObservableCollection<ContourSet>();
    /// <summary>
    /// Stop lines belong to the whole bank, whereas each ContourSet keeps its own start line.
    /// </summary>
    private List<ObservableCollection<Point>> _stopLines = new List<ObservableCollection<Point>>();
    private double _dirtBalanceMarkerDistance;
    private Contour _dirtBalanceFocusContour;
    private double _waterMarkerDistance;
    private Contour _waterFocusContour;
    private LayerVariablesCollection _elevationLayers;
    private bool _isInPreviewMode = true;
    private double? _latestCutFillRatio;
    private ElevationLayerVariables _selectedSurface;
    private RasterStoreFast _selectedSurfaceRasterStore;
    private ContourSet _selectedContourSet;
    private int _utmZone;
    private string _utmZoneNs = "S";
    private string _mapperId;

    [XmlIgnore] public LayerVariablesCollection OverlayLayers { get; set; }
    /// <summary>
    /// Also raises SelectedSurface, and the raised ElevationLayers notification makes
    /// contourBankData_PropertyChanged hook CollectionChanged on the new collection.
    /// </summary>
    [XmlIgnore] public LayerVariablesCollection ElevationLayers { get => _elevationLayers; set { setValue(ref _elevationLayers, value, nameof(ElevationLayers), nameof(SelectedSurface)); } }
    [XmlIgnore] public bool IsInPreviewMode
    {
      get { return _isInPreviewMode; }
      set { setValue(ref _isInPreviewMode, value, nameof(IsInPreviewMode)); }
    }
    [XmlIgnore]
    public double DirtBalanceMarkerDistance
    {
      get { return _dirtBalanceMarkerDistance; }
      // The "D" marker is redrawn in yellow along DirtBalanceFocusContour on every set, even when
      // the value is unchanged.
      set
      {
        setValue(ref _dirtBalanceMarkerDistance, value, nameof(DirtBalanceMarkerDistance));
        ((ContourBankEditor)Editor).drawPositionMarker("D", value, DirtBalanceFocusContour, Colors.Yellow);
      }
    }
    public Contour DirtBalanceFocusContour { get { return _dirtBalanceFocusContour; } set { setValue(ref _dirtBalanceFocusContour, value); } }
    [XmlIgnore]
    public double WaterMarkerDistance
    {
      get { return _waterMarkerDistance; }
      // The "W" marker is redrawn in aqua along WaterFocusContour on every set, even when the
      // value is unchanged.
      set
      {
        setValue(ref _waterMarkerDistance, value, nameof(WaterMarkerDistance));
        ((ContourBankEditor)Editor).drawPositionMarker("W", value, WaterFocusContour, Colors.Aqua);
      }
    }
    public Contour WaterFocusContour { get { return _waterFocusContour; } set { setValue(ref _waterFocusContour, value); } }

    public double? LatestCutFillRatio { get => _latestCutFillRatio; set => setValue(ref _latestCutFillRatio, value); }

    [XmlIgnore]
    public ElevationLayerVariables SelectedSurface
    {
      get { return _selectedSurface; }
      // Acts only on a real change. The cached raster is dropped so the next read rebuilds it from
      // the new surface. A non-null surface also refreshes slope and uphill data for every set
      // before notifying; setting null clears the cache but raises no notification.
      set
      {
        if (_selectedSurface != value)
        {
          _selectedSurface = value;
          _selectedSurfaceRasterStore = null;
          if (value != null)
          {
            RefreshPrevailingSlopeAndIsUphill();
            OnPropertyChanged(nameof(SelectedSurface));
            OnPropertyChanged(nameof(SelectedSurfaceRasterStore));
          }
        }
      }
    }

    [XmlIgnore]
    public RasterStoreFast SelectedSurfaceRasterStore
    {
      // Converts the surface's GridLayer lazily and keeps the result until SelectedSurface
      // changes.
      get
      {
        if (SelectedSurface == null)
          return null;
        if (_selectedSurfaceRasterStore == null)
          _selectedSurfaceRasterStore = SelectedSurface.GridLayer.ToRasterStore("Serialized Grid");
        return _selectedSurfaceRasterStore;
      }
    }

    /// <summary>
    /// With no set given, every contour set is refreshed against SelectedSurface; otherwise only
    /// affectedSet is refreshed.
    /// </summary>
    internal void RefreshPrevailingSlopeAndIsUphill(ContourSet affectedSet = null)
    {
      if (affectedSet == null)
      {
        foreach (var set in ContourSets)
          set.RefreshPrevailingSlopeAndIsUphill(SelectedSurface);
      }
      else
        affectedSet.RefreshPrevailingSlopeAndIsUphill(SelectedSurface);
    }

    internal void RefreshContourHydraulicsUnits()
    {
      foreach (var set in ContourSets)
        set.RefreshContourHydraulicsUnits();
    }

    [XmlIgnore]
    public ContourSet SelectedContourSet
    {
      // When nothing is selected yet, the first set is chosen through the setter so its handlers
      // are wired on first read; while ContourSets is empty the value stays null and the lookup
      // repeats on each read.
      get { return _selectedContourSet ?? (SelectedContourSet = ContourSets.FirstOrDefault()); }
      set
      {
        // unsubscribe to prevent memory leaks
        if (_selectedContourSet != null)
          _selectedContourSet.PropertyChanged -= selectedContourSet_PropertyChanged;
        // setValue reports a real change; the midpoint cache was built from the old set's start
        // line, so it is dropped and CurrentStartLine is re-announced.
        if (setValue(ref _selectedContourSet, value))
        {
          _startLinePotentialPoints = null;
          OnPropertyChanged(nameof(CurrentStartLine));
        }
        // resubscribe
        if (_selectedContourSet != null)
        {
          _selectedContourSet.PropertyChanged += selectedContourSet_PropertyChanged;
          // Watches the new set's selected contour in place of the one left behind.
          selectedContourSet_PropertyChanged(_selectedContourSet, new PropertyChangedEventArgs(nameof(ContourSet.SelectedContour)));
        }
      }
    }

    /// <summary>
    /// Detaches the handler from the sweep line currently being watched, so that only one sweep
    /// line is watched at a time.
    /// </summary>
    private Action _unsubscribeSweepLine;

    /// <summary>
    /// Reacts only to SelectedContour changes on the selected set, and moves the recursive handler
    /// from the old contour's sweep line to the new one.
    /// </summary>
    private void selectedContourSet_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName == nameof(ContourSet.SelectedContour))
      {
        // Each time SelectedContour changes, the previous handler is detached and a new one attached.
        // The ".Count", ".UserEnteredContourDistance", ".Location" and ".Nodes" suffixes only
        // refresh the profile indicators. An exact guideline path redraws the guide lines.
        PropertyChangedRecursiveEventHandler handler = (s, propertyNames) =>
        {
          // just updating profile
          if (propertyNames.EndsWith(".Count") && Editor != null)
          {
            ((ContourBankEditor)Editor).UpdateMapProfileIndicators();
            return;
          }
          if (propertyNames.EndsWith(".UserEnteredContourDistance") && Editor != null)
          {
            ((ContourBankEditor)Editor).UpdateMapProfileIndicators();
            return;
          }
          if (propertyNames.EndsWith(".Location") && Editor != null)
          {
            ((ContourBankEditor)Editor).UpdateMapProfileIndicators();
            return;
          }
          if (propertyNames.EndsWith(".Nodes") && Editor != null)
          {
            ((ContourBankEditor)Editor).UpdateMapProfileIndicators();
            return;
          }
          // Guides are redrawn only for the exact path "SweepProfile.Guidelines"; a path such as
          // "SweepProfile.Guidelines.Count" already returned above through the ".Count" branch.
          if (propertyNames == nameof(SweepProfile) + "." + nameof(SweepProfile.Guidelines))
          {
            DrawGuideLines();
          }
        };
        // Read before detaching: the getter may select the first contour, which re-enters here.
        var selectedContour = SelectedContourSet?.SelectedContour;
        // Detaching first stops events from the previously watched sweep line from reaching this
        // layer.
        _unsubscribeSweepLine?.Invoke();
        _unsubscribeSweepLine = null;
        if (selectedContour != null)
        {
          // The sweep line is held in a local so that the detach action removes the handler from
          // this same instance, even if the contour's SweepLine is replaced later.
          var sweepLine = selectedContour.SweepLine;
          sweepLine.PropertyChangedRecursive += handler;
          _unsubscribeSweepLine = () => sweepLine.PropertyChangedRecursive -= handler;
        }
      }
    }

    /// <summary>
    /// Follows the selected set, so it changes whenever SelectedContourSet changes and is null when
    /// there are no sets.
    /// </summary>
    [XmlIgnore] public ObservableCollection<Point> CurrentStartLine => SelectedContourSet?.StartLine;

    public List<ObservableCollection<Point>> StopLines { get => _stopLines; set => setValue(ref _stopLines, value); }
    public int UtmZone { get => _utmZone; set => setValue(ref _utmZone, value); }
    /// <summary>
    /// Unlike the setValue-based properties, this setter raises the notification even when the
    /// value is the same.
    /// </summary>
    public string UtmNs { get => _utmZoneNs; set { _utmZoneNs = value; OnPropertyChanged(nameof(UtmNs)); } }

    /// <summary>
    /// Built lazily from the prefix and Id, giving "ContourBankOverlay7" when Id prints as 7; an
    /// explicitly assigned value replaces it.
    /// </summary>
    public override string MapperId
    {
      get
      {
        if (_mapperId == null)
          _mapperId = MAPPER_ID_PREFIX + Id.ToString();
        return _mapperId;
      }
      set => _mapperId = value;
    }

    /// <summary>
    /// The size of the flat vertex index space: a start line of 3 points with stop lines of 2 and 4
    /// points gives 9.
    /// </summary>
    public int VertexCount =>
        (CurrentStartLine != null ? CurrentStartLine.Count : 0) +
        StopLines.Sum(line => line.Count);


    /// <summary>
    /// Midpoint cache for the current start line; it is cleared wherever the start line is edited
    /// or replaced.
    /// </summary>
    [XmlIgnore] private List<Point> _startLinePotentialPoints;

    [XmlIgnore]
    public List<Point> StartLinePotentialPoints
    {
      // Returns the midpoint of each start-line segment: (0,0),(2,0),(2,4) gives (1,0),(2,2). The
      // result is null for a missing or empty start line, and an empty list for a single point. It
      // is cached until it is invalidated.
      get
      {
        if (_startLinePotentialPoints == null)
        {
          var startLine = CurrentStartLine;
          if (startLine == null || startLine.Count == 0)
            return null;
          _startLinePotentialPoints = new List<Point>(startLine.Count - 1);
          for (int i = 0; i < (startLine.Count - 1); i++)
          {
            var p1 = startLine[i];
            var p2 = startLine[i + 1];
            _startLinePotentialPoints.Add(new Point((p1.X + p2.X) / 2, (p1.Y + p2.Y) / 2));
          }
        }
        return _startLinePotentialPoints;
      }
    }

    [XmlIgnore]
    private bool _autoUpdateChanges;
    [XmlIgnore]
    public bool AutoUpdateChanges
    {
      get => _autoUpdateChanges;
      set => setValue(ref _autoUpdateChanges, value);
    }

    [XmlIgnore]
    private bool _applyDirtExportOnExit;
    [XmlIgnore]
    public bool ApplyDirtExportOnExit
    {
      get => _applyDirtExportOnExit;
      set => setValue(ref _applyDirtExportOnExit, value);
    }

    [XmlIgnore]
    private bool _isApplyingUpdates;
    [XmlIgnore]
    public bool IsApplyingUpdates
    {
      get => _isApplyingUpdates;
      internal set => setValue(ref _isApplyingUpdates, value);
    }

    [XmlIgnore]
    private ElevationLayerVariables _activeDesignSurface;
    [XmlIgnore]
    public ElevationLayerVariables ActiveDesignSurface
    {
      get => _activeDesignSurface;
      set => setValue(ref _activeDesignSurface, value);
    }

    [XmlIgnore]
    public readonly List<LayerVariables> CreatedDesignSurfaces = new List<LayerVariables>();

    [XmlIgnore]
    private RasterStoreFast _activeDesignRaster;

    [XmlIgnore]
    public readonly List<LayerVariables> CreatedDesignBalanceSurfaces = new List<LayerVariables>();

    [XmlIgnore]
    public RasterStoreFast ActiveDesignRaster
    {
      get => _activeDesignRaster;
      set => setValue(ref _activeDesignRaster, value);
    }

    /// <summary>
    /// Overlay named "Contours"; no member shown here writes to it.
    /// </summary>
    [XmlIgnore]
    public PolylineOverlay PersistOverlaylayer = new PolylineOverlay("Contours");

    private bool _hasBeenApplied;
    public bool HasBeenApplied
    {
      get => _hasBeenApplied;
      set => setValue(ref _hasBeenApplied, value);
    }

    private bool _showCutFillSurface;
    public bool ShowCutFillSurface
    {
      get => _showCutFillSurface;
      set => setValue(ref _showCutFillSurface, value);
    }

    [XmlIgnore]
    public bool RequiresUpdate
    {
      get => _requiresUpdate;
      // Setting true clears Stats.CutFillText, so no cut/fill text remains from before the change;
      // the backing field declared further down starts as true.
      set
      {
        setValue(ref _requiresUpdate, value);
        if (_requiresUpdate)
          Stats.CutFillText = null;
      }


    }

    [XmlIgnore]
    private bool _hasCutFillBalanceLayer;
    [XmlIgnore]
    public bool HasCutFillBalanceLayer
    {
      get => _hasCutFillBalanceLayer;
      set => setValue(ref _hasCutFillBalanceLayer, value);
    }

    [XmlIgnore]
    private bool _hasDesignBalanceLayer;
    [XmlIgnore]
    public bool HasDesignBalanceLayer
    {
      get => _hasDesignBalanceLayer;
      set => setValue(ref _hasDesignBalanceLayer, value);
    }

    /// <summary>
    /// Same midpoint rule as StartLinePotentialPoints but uncached and for any line; a line with
    /// fewer than two points yields an empty list.
    /// </summary>
    public static List<Point> GetPotentialPoints(ObservableCollection<Point> line)
    {
      var result = new List<Point>();
      for (int i = 0; i < (line.Count - 1); i++)
      {
        var p1 = line[i];
        var p2 = line[i + 1];
        result.Add(new Point((p1.X + p2.X) / 2, (p1.Y + p2.Y) / 2));
      }
      return result;
    }


    public Visibility IsDebug => Visibility.Collapsed;

    private bool _hydraulicsEnabled = false;
    public bool HydraulicsEnabled
    {
      get => _hydraulicsEnabled;
      // The three button texts derive from this flag, so their change notifications are raised
      // together with it.
      set => setValue(ref _hydraulicsEnabled, value, nameof(HydraulicsEnabled),
          nameof(HydraulicsSettingsButtonText), nameof(HydraulicsConfirmButtonText), nameof(HydraulicsDisableButtonText));
    }

    /// <summary>
    /// For example, when disabled the buttons read "Enable Water", "Enable Water" and "Cancel";
    /// when enabled they read "Change Water", "Continue" and "Disable".
    /// </summary>
    public string HydraulicsSettingsButtonText => !HydraulicsEnabled ? "Enable Water" : "Change Water";
    public string HydraulicsConfirmButtonText => !HydraulicsEnabled ? "Enable Water" : "Continue";
    public string HydraulicsDisableButtonText => !HydraulicsEnabled ? "Cancel" : "Disable";
    private bool _isUpdatingHydraulics = false;
    [XmlIgnore]
    public bool IsUpdatingHydraulics
    {
      get => _isUpdatingHydraulics;
      set => setValue(ref _isUpdatingHydraulics, value);
    }

    private double _manningsRoughness = 0.03;
    public double ManningsRoughness { get => _manningsRoughness; set => setValue(ref _manningsRoughness, value); }

    private double _rainfallMetersPerHour = 0.1;
    public double RainfallMetersPerHour { get => _rainfallMetersPerHour; set => setValue(ref _rainfallMetersPerHour, value); }

    /// <summary>
    /// Paired by index with ExampleRainfall, so "Maximum 1 hr" goes with 0.2.
    /// </summary>
    public List<string> ExampleRainfallDescription { get; } = new List<string>
    {
      "Maximum 1 hr",
      "Maximum 2 hr",
      "Maximum 1 day",
      "Maximum 1 week",
    };
    public List<double> ExampleRainfall { get; } = new List<double>
    {
      0.2,
      0.15,
      0.038,
      0.018,
    };

    private double _maxFlowVelocityMetersPerSecond = 0.4;
    public double MaxFlowVelocityMetersPerSecond { get => _maxFlowVelocityMetersPerSecond; set => setValue(ref _maxFlowVelocityMetersPerSecond, value); }

    /// <summary>
    /// Source values for rebuilding ExampleMaximumFlowVelocity; both hold the same 14 entries, so
    /// the index loop in HydraulicsIsEasilyErodible lines up one to one.
    /// </summary>
    private readonly double[] _referenceMaxFlowVelocity = { 0.4, 0.7, 1.2, 0.6, 1.2, 1.5, 0.75, 1.3, 1.8, 1.2, 1.4, 2, 1.2, 1.4 };
    public List<double> ExampleMaximumFlowVelocity { get; } = new List<double>
    {
      0.4,
      0.7,
      1.2,
      0.6,
      1.2,
      1.5,
      0.75,
      1.3,
      1.8,
      1.2,
      1.4,
      2 ,
      1.2,
      1.4,

    };

    private bool _easilyErodible;
    public bool HydraulicsIsEasilyErodible
    {
      get => _easilyErodible;
      set
      {
        // On a real change, each example velocity is rebuilt from its reference value: scaled by
        // 0.85 when erodible, so that 0.4 becomes 0.34 and 0.75 becomes 0.6375, rounded to 0.64.
        // Clearing the flag multiplies by 1.0 and so restores the reference values.
        if (setValue(ref _easilyErodible, value, nameof(HydraulicsIsEasilyErodible), nameof(ExampleMaximumFlowVelocity)))
        {
          for (var i = 0; i < _referenceMaxFlowVelocity.Length; i++)
            ExampleMaximumFlowVelocity[i] = Math.Round((value ? .85 : 1.0) * _referenceMaxFlowVelocity[i], 2, MidpointRounding.ToEven);
          OnPropertyChanged(nameof(ExampleMaximumFlowVelocity));
        }
      }
    }

    public List<double> ExampleRoughness { get; } = new List<double>
    {
      0.02,
      0.02,
      0.025,
      0.03,
      0.035,
      0.15,
    };


    private ContoursStats _stats = new ContoursStats();

    public ContoursStats Stats { get => _stats; set => setValue(ref _stats, value); }

    private bool _statsWindowOpen;
    public bool StatsWindowOpen { get => _statsWindowOpen; set => setValue(ref _statsWindowOpen, value); }

    /// <summary>
    /// True only when every contour in every set has water data; also true when there are no sets.
    /// </summary>
    public bool HasCompleteWaterData => ContourSets.All(s => s.Contours.All(c => c.HasWaterData));


    protected override BitmapSource CreateThumbview(int width, int height)
    {
      return null;
    }

    /// <summary>
    /// Always returns false; new vertices arrive through InsertVertex.
    /// </summary>
    public bool AddVertex(Point coordinates, int segment)
    {
      // not used as we handle 'insert' via InsertVertex
      return false;
    }
    /// <summary>
    /// An index below the start-line count edits the start line and clears its midpoint cache; a
    /// higher index is mapped into the stop lines, and an index past them returns false. feature is
    /// not read.
    /// </summary>
    public bool MoveVertex(int vertex, int feature, Point coordinates)
    {
      if (vertex < CurrentStartLine.Count)
      {
        CurrentStartLine[vertex] = coordinates;
        _startLinePotentialPoints = null;
        OnPropertyChanged(nameof(CurrentStartLine));
        return true;
      }
      else
      {
        var i = getStopLinePointIndex(vertex, out ObservableCollection<Point> stopLine);
        if (stopLine != null)
        {
          stopLine[i] = coordinates;
          OnPropertyChanged(nameof(StopLines));
          return true;
        }
      }
      return false;
    }
    /// <summary>
    /// Inserts the new point after vertex1 in whichever line holds it; vertex2 is not read. With a
    /// 3-point start line, vertex1 = 4 maps to index 1 of the first stop line, so the point lands
    /// at index 2.
    /// </summary>
    public bool InsertVertex(int vertex1, int vertex2, Point location)
    {
      if (vertex1 < 0)
        return false;
      if (vertex1 < CurrentStartLine.Count)
      {
        CurrentStartLine.Insert(vertex1 + 1, location);
        _startLinePotentialPoints = null;
        OnPropertyChanged(nameof(CurrentStartLine));
        return true;
      }
      else
      {
        var i = getStopLinePointIndex(vertex1, out ObservableCollection<Point> stopLine);
        if (stopLine != null)
        {
          stopLine.Insert(i + 1, location);
          OnPropertyChanged(nameof(StopLines));
          return true;
        }
      }
      return false;
    }
    /// <summary>
    /// The start line never drops below two points; at exactly two, an index in its range falls
    /// through to the stop-line lookup, which cannot match it, so the method returns false. A stop
    /// line with two points or fewer is removed entirely instead of shrunk.
    /// </summary>
    public bool DeleteVertex(int vertex)
    {
      if (CurrentStartLine.Count > 2 && vertex < CurrentStartLine.Count)
      {
        CurrentStartLine.RemoveAt(vertex);
        _startLinePotentialPoints = null;
        OnPropertyChanged(nameof(CurrentStartLine));
        return true;
      }
      else
      {
        var i = getStopLinePointIndex(vertex, out ObservableCollection<Point> stopLine);
        if (stopLine != null)
        {
          if (stopLine.Count <= 2)
          {
            StopLines.Remove(stopLine);
            OnPropertyChanged(nameof(StopLines));
          }
          else
          {
            stopLine.RemoveAt(i);
            OnPropertyChanged(nameof(StopLines));
          }
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Takes a snapshot by copying the points into new lists; StartLine stays unset when there is
    /// no current start line.
    /// </summary>
    public GeometryState GetGeometryState()
    {
      var state = new ContourBankState();
      if (CurrentStartLine != null)
        state.StartLine = new List<Point>(CurrentStartLine);
      state.StopLines = new List<List<Point>>();
      foreach (var l in StopLines)
        state.StopLines.Add(new List<Point>(l));
      return state;
    }

    /// <summary>
    /// Expects a ContourBankState. It gives the selected set a new start-line collection and
    /// refills StopLines in place, so existing references to the StopLines list stay valid.
    /// </summary>
    public void ApplyGeometryState(GeometryState state)
    {
      var s = state as ContourBankState;
      if (SelectedContourSet != null)
        SelectedContourSet.StartLine = new ObservableCollection<Point>(s.StartLine);
      StopLines.Clear();
      foreach (var l in s.StopLines)
      {
        var line = new ObservableCollection<Point>(l);
        StopLines.Add(line);
      }
      _startLinePotentialPoints = null;
      OnPropertyChanged(nameof(CurrentStartLine));
      OnPropertyChanged(nameof(StopLines));
    }

    private bool _requiresUpdate = true;

    public GeometryValidityErrors IsGeometryValid()
    {
      return GeometryValidityErrors.None;
    }

    /// <summary>
    /// Uses the same flat indexing as MoveVertex; an index beyond every line returns
    /// default(Point), which is (0,0).
    /// </summary>
    public Point GetVertex(int vertex)
    {
      if (vertex < CurrentStartLine.Count)
      {
        return CurrentStartLine[vertex];
      }
      else
      {
        var i = getStopLinePointIndex(vertex, out ObservableCollection<Point> stopLine);
        if (stopLine != null)
          return stopLine[i];
      }
      return default;
    }

    /// <summary>
    /// Scans ElevationLayers in order and takes the first active real surface that yields an
    /// elevation at the point; if none does, both the result and surfaceUnder are null.
    /// </summary>
    public double? GetSurfaceUnder(Point point, out ElevationLayerVariables surfaceUnder)
    {
      // find first surface that's visible and is elevation (could be aspect, grade or something in the future)
      surfaceUnder = null;
      double? z = default;
      foreach (ElevationLayerVariables elevationLayer in ElevationLayers)
      {
        if (elevationLayer.IsActiveRealSurface)
        {
          var zValue = elevationLayer.GetElevation(point, true);
          if (zValue != null)
          {
            z = zValue.Value;
            surfaceUnder = elevationLayer;
            break;
          }
        }
      }
      return z;
    }

    /// <summary>
    /// Walks the stop lines with a running offset that starts at the start-line count. With a
    /// 3-point start line and stop lines of 2 and 4 points, the first covers 3..4 and the second
    /// 5..8, so vertex 6 returns index 1 of the second. It returns -1 with a null line when nothing
    /// matches.
    /// </summary>
    private int getStopLinePointIndex(int vertex, out ObservableCollection<Point> stopLine)
    {
      stopLine = null;
      var i = CurrentStartLine.Count;
      foreach (var line in StopLines)
      {
        var stopLinec = line;
        var lastInLine = i + stopLinec.Count - 1;
        if ((vertex >= i) && (vertex <= lastInLine))
        {
          stopLine = line;
          return vertex - i;
        }
        i += stopLinec.Count;
      }
      return -1;
    }

    /// <summary>
    /// The new start line runs diagonally through the view centre across one sixth of the view: a
    /// view of 1200 by 600 from the origin gives (500,250) to (700,350). Adding it fires
    /// CollectionChanged, which subscribes OnContourSetChanged.
    /// </summary>
    public ContourSet AddContourSet()
    {
      var extent = ((ContourBankEditor)Editor).MapControl.ViewCoordinatesReal;
      var centre = new Point(extent.X + extent.Width / 2, extent.Y + extent.Height / 2);
      var p1 = new Point(centre.X - extent.Width / 12, centre.Y - extent.Height / 12);
      var p2 = new Point(centre.X + extent.Width / 12, centre.Y + extent.Height / 12);
      var newSet = new ContourSet()
      {
        StartLine
           = new ObservableCollection<Point>() { p1, p2 }
      };
      ContourSets.Add(newSet);
      return newSet;
    }




    /// <summary>
    /// basic constructor.
    /// </summary>
    public ContourBankData()
    {
      // NewItems and OldItems can be null depending on the collection action, so an empty list is
      // used in their place.
      ContourSets.CollectionChanged += (s, e) =>
      {
        foreach (var o in e.NewItems ?? new List<object>())
        {
          var set = o as ContourSet;
          if (set != null)
          {
            set.OnContourSetChangedEvent += OnContourSetChanged;
          }
        }
        foreach (var o in e.OldItems ?? new List<object>())
        {
          var set = o as ContourSet;
          if (set != null)
          {
            set.OnContourSetChangedEvent -= OnContourSetChanged;
          }
        }
      };
      foreach (var set in ContourSets)
      {
        foreach (var contour in set.Contours)
        {
          contour.PropertyChanged += OnContourSetChanged;
        }
      }
      // The layer listens to its own notifications to catch replacement of the ElevationLayers
      // collection.
      PropertyChanged += contourBankData_PropertyChanged;
    }

    /// <summary>
    /// Runs every time ElevationLayers is assigned and hooks CollectionChanged on the newly
    /// assigned collection.
    /// </summary>
    private void contourBankData_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName == nameof(ElevationLayers))
      {
        ElevationLayers.CollectionChanged += elevationLayers_CollectionChanged;
      }
    }

    /// <summary>
    /// When the selected surface leaves the layer list while the editor window is open, a
    /// replacement is searched for under the start lines; SelectedSurface becomes null if none is
    /// found.
    /// </summary>
    private void elevationLayers_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
      var editor = (Editor as ContourBankEditor);
      // reset the selected surface, but only if this happens while the dialog is open
      if (ElevationLayers.Contains(SelectedSurface) == false && editor?.WindowOpen == true)
      {
        // see if there's a surface under the contour overlay
        SelectedSurface = FindSurfaceUnderStartLines();
      }
    }

    /// <summary>
    /// Sweep node changes refresh only the profile indicators first; every change, from any sender,
    /// re-announces ContourSets and StopLines.
    /// </summary>
    public void OnContourSetChanged(object sender, EventArgs args)
    {
      if (sender is SweepNode) // sweeplines handle their own updates and don't need to touch the entire ContourBank.
      {
        ((ContourBankEditor)Editor).UpdateMapProfileIndicators();
      }
      OnPropertyChanged(nameof(ContourSets));
      OnPropertyChanged(nameof(StopLines));
    }

    /// <summary>
    /// Runs along the opposite diagonal to a new start line and spans a quarter of the view: a view
    /// of 1200 by 600 from the origin gives (450,375) to (750,225).
    /// </summary>
    public void AddStopLine()
    {
      var extent = ((ContourBankEditor)Editor).MapControl.ViewCoordinatesReal;
      var centre = new Point(extent.X + extent.Width / 2, extent.Y + extent.Height / 2);
      var p1 = new Point(centre.X - extent.Width / 8, centre.Y + extent.Height / 8);
      var p2 = new Point(centre.X + extent.Width / 8, centre.Y - extent.Height / 8);
      AddStopLine(p1, p2);
    }

    public void AddStopLine(Point pt1, Point pt2)
    {
      StopLines.Add(new ObservableCollection<Point>() { pt1, pt2 });
      OnPropertyChanged(nameof(StopLines));
    }

    /// <summary>
    /// Checks every start-line point in set order and returns the first surface under one that is
    /// active, real and not temporary.
    /// </summary>
    public ElevationLayerVariables FindSurfaceUnderStartLines()
    {
      foreach (var set in ContourSets)
      {
        var line = set.StartLine;
        if (line != null)
        {
          foreach (var point in line)
          {
            var z = GetSurfaceUnder(point, out ElevationLayerVariables elevationUnder);
            if (z != null && elevationUnder.IsActiveRealSurface && elevationUnder.IsTemporaryLayer == false)
              return elevationUnder;
          }
        }
      }
      return null;
    }

    /// <summary>
    /// Packs every contour path of two or more points into one overlay. PolylineIndices records
    /// where each path starts in Vertices, so paths of 3 and 4 points give indices 0 and 3 over 7
    /// vertices. The result is null without a surface or paths.
    /// </summary>
    public PolylineOverlay CreateHackyContourPolyline(string originalLayerName)
    {
      if (SelectedSurface == null)
        return null;
      var result = new PolylineOverlay();
      var i = 0;
      foreach (var set in ContourSets)
      {
        foreach (var contour in set.Contours)
        {
          var path = contour.GetPath(set.IsUphill);
          if (path != null && path.Count >= 2)
          {
            result.PolylineIndices.Add(i);
            result.Vertices.AddRange(path.Select(p => p.ToPoint()));
            i += path.Count;
          }
        }
      }
      if (result.Vertices.Count == 0)
        return null;
      result.UtmZone = SelectedSurface.GridLayer.UtmZone;
      result.UtmNs = SelectedSurface.GridLayer.UtmNS;
      result.ShowAngles = false;
      result.ShowDistances = false;
      result.ShowSlopes = false;
      result.DisplayName = originalLayerName ?? "Contours Design";
      result.HackyContoursOverlay = this;
      result.LineColor = ContourSet._contourLineColour;
      return result;
    }

    /// <summary>
    /// The guide layer most recently inserted by DrawGuideLines, kept so it can be removed or
    /// persisted.
    /// </summary>
    private LayerVariables _contourDesignGuides = null;
    /// <summary>
    /// Drops the previous temporary guides, then inserts a new guide layer at the front of
    /// OverlayLayers when it has more than one vertex. Cancellation after the delete step leaves no
    /// guides shown.
    /// </summary>
    public void DrawGuideLines(CancellationToken token = default)
    {
      token.ThrowIfCancellationRequested();
      DeleteTemporaryGuidesLayer();
      token.ThrowIfCancellationRequested();
      var verticalPath = makeVerticalGuidePolyline();
      if (verticalPath != null && verticalPath.VertexCount > 1)
      {
        _contourDesignGuides = verticalPath;
        token.ThrowIfCancellationRequested();
        OverlayLayers.Insert(0, verticalPath);
      }
    }

    /// <summary>
    /// Clearing the temporary flag makes DeleteTemporaryGuidesLayer leave the layer in
    /// OverlayLayers.
    /// </summary>
    public void PersistGuidesLayer()
    {
      // just change it in place, don't remove and re-add (fixed this way)
      if (_contourDesignGuides != null)
      {
        _contourDesignGuides.IsTemporaryLayer = false;
      }
    }

    /// <summary>
    /// Only a temporary guide layer is removed, but the reference is cleared in both cases, so a
    /// persisted layer stays in place and is no longer tracked here.
    /// </summary>
    public void DeleteTemporaryGuidesLayer()
    {
      if (_contourDesignGuides?.IsTemporaryLayer ?? false)
      {
        OverlayLayers.Remove(_contourDesignGuides);
      }
      _contourDesignGuides = null;
    }

    /// <summary>
    /// Only contours whose sweep line has a profile with guidelines contribute, and the second item
    /// of each guideline tuple becomes one polyline. The result is null when no lines or vertices
    /// come out.
    /// </summary>
    public PolylineOverlay makeVerticalGuidePolyline()
    {
      PolylineOverlay result = null;
      if (SelectedSurface != null && ContourSets != null)
      {
        List<List<Point>> interpolatedLines = new List<List<Point>>();

        foreach (ContourSet set in ContourSets)
        {
          var contours = set.Contours.Where(contour => contour.SweepLine.Profiles.Any(s => s.Guidelines.Any()));
          foreach (Contour contour in contours)
          {

            // check that there's a profile and interpolated points to use
            var points = contour.GetPath(set.IsUphill);
            if (points != null && points.Any())
            {

              // This writes to the contour itself: its sweep line's points become the 2D path in
              // reverse order, raised into 3D, before the guidelines are read from it.
              contour.SweepLine.Points
                = points
                .Select(p => p.ToPoint3D())
                .Reverse()
                ;

              // Vertical guide lines:
              var sets = contour.SweepLine.GetGuidelines();
              interpolatedLines.AddAll(sets.Select(g => g.Item2));
            }
          }
        }

        if (interpolatedLines.Count == 0)
          return null;
        result = new PolylineOverlay(interpolatedLines)
        {
          IsActive = true,
          IsTemporaryLayer = true,
          ShowAngles = false,
          ShowSlopes = false,
          ShowDistances = false,
          UtmZone = SelectedSurface.GridLayer.UtmZone,
          UtmNs = SelectedSurface.GridLayer.UtmNS,
          LineColor = Colors.Brown,
          DisplayName = "Contour Guides",
        };
        if (result.Vertices.Count == 0)
          result = null;
      }
      return result;
    }

    /// <summary>
    /// Get contour line polylines for this contour set and find the minimum bounds in terms of X, Y for
    /// practical purposes.
    /// </summary>
    /// <param name="extent">XY extents (may not be correct if there aren't enough valid points).</param>
    /// <returns>A list of point lists - each list is a line, and each line points are the vertices.</returns>
    public List<IReadOnlyList<XYZPoint>> GetContourLines(out Rect extent)
    {
      // extent stays default when no path has two or more points; only such paths count toward the
      // result and the bounds.
      extent = default;
      if (SelectedSurface == null)
        return null;
      double minX = double.MaxValue;
      double minY = double.MaxValue;
      double maxX = double.MinValue;
      double maxY = double.MinValue;
      List<IReadOnlyList<XYZPoint>> result = new List<IReadOnlyList<XYZPoint>>();
      foreach (var line in ContourSets)
      {
        if (line != null)
        {
          foreach (var contour in line.Contours)
          {
            var path = contour.GetPath(line.IsUphill);
            if (path != null && path.Count >= 2)
            {
              result.Add(path);
              foreach (var point in path)
              {
                if (point.X < minX) minX = point.X;
                if (point.X > maxX) maxX = point.X;
                if (point.Y < minY) minY = point.Y;
                if (point.Y > maxY) maxY = point.Y;
              }
            }
          }
        }
      }
      if (minX != double.MaxValue)
        extent = new Rect(minX, minY, maxX - minX, maxY - minY); ;
      return result;
    }

    /// <summary>
    /// Get all contour lines for the 3D view.
    /// </summary>
    /// <param name="extent">Rectangle of 2D XY extents (may be wrong until the end of this method)</param>
    /// <returns>List of 3D vertex lists.</returns>
    public List<List<Point3D>> GetContourLines3D(out Rect extent)
    {
      // Unlike GetContourLines, this keeps paths of any length. It reads the first and last
      // start-line points of each set that has contours, so those start lines need at least one
      // point.
      extent = default;
      if (SelectedSurface == null)
        return null;
      double minX = double.MaxValue;
      double minY = double.MaxValue;
      double maxX = double.MinValue;
      double maxY = double.MinValue;
      List<List<Point3D>> result = new List<List<Point3D>>();
      foreach (var line in ContourSets)
      {
        var contours = line.Contours;
        if (contours != null)
        {
          var startLine = line.StartLine;
          var p1 = startLine[0];
          var p2 = startLine[startLine.Count - 1];
          var z1 = SelectedSurface.GetElevation(p1, true);
          var z2 = SelectedSurface.GetElevation(p2, true);
          var z1v = z1 ?? default;
          var z2v = z2 ?? default;
          var hasZ = z1.HasValue && z2.HasValue;
          foreach (var contour in contours)
          {
            var path = contour.GetPath(line.IsUphill);
            if (path != null)
            {
              // The bounds update inside the projection while ToList enumerates it, so extent is
              // complete only after every path has been listed.
              result.Add(path.Select(location =>
              {
                if (location.X < minX) minX = location.X;
                if (location.X > maxX) maxX = location.X;
                if (location.Y < minY) minY = location.Y;
                if (location.Y > maxY) maxY = location.Y;
                return new Point3D(location.X, location.Y, location.Z);
              }).ToList());
            }
          }
        }
      }
      if (minX != double.MaxValue)
        extent = new Rect(minX, minY, maxX - minX, maxY - minY); ;
      return result;
    }

    /// <summary>
    /// Because this is an XML round trip, members marked XmlIgnore come back at their defaults; for
    /// example, SelectedSurface is null and IsInPreviewMode is true. The deserializer runs the
    /// parameterless constructor, which wires the copy's handlers.
    /// </summary>
    public ContourBankData Clone() // uses the xml serializer as a hash to do a deep clone
    {
      var serializer = new XmlSerializer(typeof(ContourBankData));
      using (MemoryStream ms = new MemoryStream())
      {
        serializer.Serialize(ms, this);
        ms.Seek(0, SeekOrigin.Begin);
        return ((ContourBankData)serializer.Deserialize(ms));
      }
    }

    /// <summary>
    /// Each contour contributes separate left and right origins. Left is reversed when SlopePercent
    /// is negative; right is reversed when that condition and ReverseRightGrade differ. A slope of
    /// -2 with ReverseRightGrade true reverses left but not right.
    /// </summary>
    internal IEnumerable<AccumulationOrigin<Contour>> PackagePathsForHydraulics()
    {

      var result = new List<AccumulationOrigin<Contour>>();
      foreach (var contourSet in ContourSets)
      {
        var _shouldReverseRightGrade = contourSet.ReverseRightGrade;
        foreach (var contour in contourSet.Contours)
        {
          if (contour.HasLeftResults)
          {
            var reverseLeft = contourSet.SlopePercent < 0;
            var toAdd = contour.PathLeft2D.ToList();
            if (reverseLeft)
              toAdd.Reverse();
            result.Add(new AccumulationOrigin<Contour>(contour, true, toAdd));
          }
          if (contour.HasRightResults)
          {
            var reverseRight = (contourSet.SlopePercent < 0) ^ _shouldReverseRightGrade;
            var toAdd = contour.PathRight2D.ToList();
            if (reverseRight)
              toAdd.Reverse();
            result.Add(new AccumulationOrigin<Contour>(contour, false, toAdd));
          }
        }
      }
      return result;
    }

    /// <summary>
    /// A null raster does nothing. The caller's raster gets its Grid replaced by a version limited
    /// by LimitGridSize with 500000, before flow accumulation along the packaged paths, whose areas
    /// are then assigned to the contours.
    /// </summary>
    internal void UpdateRainfallAccumulations(RasterStoreFast clonedSurface, CancellationToken cancelToken = default)
    {
      if (clonedSurface == null)
        return;
      cancelToken.ThrowIfCancellationRequested();
      var contourPathAccumulations = PackagePathsForHydraulics();
      cancelToken.ThrowIfCancellationRequested();
      clonedSurface.Grid = clonedSurface.Grid.LimitGridSize(500000, clonedSurface.NullValue, false, cancelToken);
      AccumulatedFlow.AccumulateWithForcedFlowPaths(clonedSurface, contourPathAccumulations, null, cancelToken);
      cancelToken.ThrowIfCancellationRequested();
      FindHomesForRainfallAccumulations(contourPathAccumulations);
    }

    /// <summary>
    /// Helper method for assigning accumulated flow data (from a raster with null data outside the accumulated areas)
    /// to the individual contours that correspond to that accumulated area.
    /// </summary>
    internal void FindHomesForRainfallAccumulations(IEnumerable<AccumulationOrigin<Contour>> contourPathAccumulations)
    {
      // Each contour must have exactly one left origin when HasLeftResults is true and none
      // otherwise. Any mismatch stops that set's loop, and afterwards every contour's
      // accumulations are cleared, not just the contours already handled.
      bool resetAll = false;
      foreach (var contourSet in ContourSets)
      {
        foreach (var contour in contourSet.Contours)
        {
          var leftAccums = contourPathAccumulations.Where(accum => accum.Tag == contour && accum.IsLeft).ToList();
          if (contour.HasLeftResults && leftAccums.Count == 1)
            contour.LeftAccumulations = leftAccums[0].AccumulatedAreas;
          else
            contour.LeftAccumulations = null;
          if (leftAccums.Count != (contour.HasLeftResults ? 1 : 0))
          {
            resetAll = true;
            break;
          }
          var rightAccums = contourPathAccumulations.Where(accum => accum.Tag == contour && !accum.IsLeft).ToList();
          if (contour.HasRightResults && rightAccums.Count == 1)
            contour.RightAccumulations = rightAccums[0].AccumulatedAreas;
          else
            contour.RightAccumulations = null;
          // Here the reset is triggered when HasRightResults disagrees with there being exactly
          // one right origin.
          if (contour.HasRightResults != (rightAccums.Count == 1))
          {
            resetAll = true;
            break;
          }
        }
      }
      if (resetAll)
      {
        foreach (var contourSet in ContourSets)
        {
          foreach (var contour in contourSet.Contours)
          {
            contour.LeftAccumulations = null;
            contour.RightAccumulations = null;
          }
        }
      }
    }

    /// <summary>
    /// Passes the layer-wide water settings and SelectedSurface to every contour in every set.
    /// </summary>
    public void RecalculateHydraulicsInProfilesAndPlots(bool globalChange = true, CancellationToken cancellationToken = default)
    {
      foreach (var contourSet in ContourSets)
      {
        foreach (var contour in contourSet.Contours)
        {
          contour.RecalculateHydraulicsInProfilesAndPlots(HydraulicsEnabled, globalChange,
            contourSet, RainfallMetersPerHour, ManningsRoughness, MaxFlowVelocityMetersPerSecond, SelectedSurface, cancellationToken);
        }
      }
    }
  }
}
