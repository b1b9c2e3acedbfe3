/*
 * Drives the directional depressions overlay: it builds a source elevation grid from the project's
 * active real surfaces, optionally smooths it, fits directional planes along strips and shows the
 * deviation from those planes as a temporary map raster. UpdateAsync does the preprocessing in a
 * background task and caches the smoothed grid, so later updates reuse it and go straight to
 * calculateAsync until the surfaces or the smoothing step count change. The _isClosing flag, set
 * by the window while it closes, stops a running update from posting its result to the map.
 */
using CommonLib;
using CommonLib.HelperCode;
using ControlOverlays;
using Mapper;
using Mapper.HelperCode;
using MapLib;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ControlLayerManagement.Commands;
using ControlLayerManagement.Models;
using SurfaceLib.HelperCode;

namespace ControlDirectionalDepressions
{
  public class DirectionalDepressionsEditor : OverlayEditor
  {
    public const string SLOPE_LAYER_NAME = "Directional Depressions Layer (Temporary)";

    private RasterStore _sourceRasterStore;
    private ElevationLayerVariables _sourceLayer;
    private double[,] _sourceGrid;
    private double[,] _smoothedSourceGrid;

    /// <summary>
    /// Written by OnClosing from the window and read after each await, hence volatile; UpdateAsync
    /// resets it to false when it starts.
    /// </summary>
    private volatile bool _isClosing;


    public DirectionalDepressionsEditor(MapControl mapper, DirectionalDepressionsData layer) : base(mapper, layer)
    { }

    public RasterStore ResultRasterStore => ((DirectionalDepressionsData) Layer).ResultRasterStore;

    public override MappingCursorType CreateCursor => MappingCursorType.Default;

    public override MappingCursorType EditCursor => MappingCursorType.Default;

    public override void Update()
    {
      UpdateAsync();
    }

    /// <summary>
    /// Passing true clears both the source layer and the cached grid, forcing the full
    /// preprocessing pass; the call does nothing while the window is closing.
    /// </summary>
    public void Update(bool surfacesChanged)
    {
      if (_isClosing)
        return;
      if (surfacesChanged)
      {
        _sourceLayer = null;
        _smoothedSourceGrid = null;
      }
      Update();
    }

    public async Task UpdateAsync()
    {
      _isClosing = false;
      var data = Layer as DirectionalDepressionsData;
      Clear();
      data.ResultRasterStore = null;
      data.ResultBitmap = null;

      try
      {
        using (data.BusyStatus.Start("Preprocessing elevations"))
        {
          var ct = data.BusyStatus.CancellationToken;
          // The cache is only filled after a source layer was found, so when it exists only the
          // plane fit needs to run again.
          if (_smoothedSourceGrid != null)
          {
            await calculateAsync(ct);
            return;
          }

          await Task.Run(() =>
          {
            var layers = data.GetActiveRealSurfaces();
            // _sourceLayer is assigned only when at least one active surface exists; with none it
            // keeps its prior value, which is null after Update(true), and the task returns
            // leaving the cache empty.
            if (layers.Count > 1)
              _sourceLayer = ElevationLayerVariables.CombineSurfaces(layers);
            else if (layers.Count == 1)
              _sourceLayer = layers[0];
            if (_sourceLayer == null)
              return;

            _sourceRasterStore = _sourceLayer.GridLayer.ToRasterStore("Serialized Grid");
            _sourceGrid = _sourceLayer.GridLayer.Grid;
            var smoothedSourceGrid = _sourceGrid;

            // Each step smooths the previous step's output, so 3 steps apply Smooth three times;
            // with 0 the cached grid is the source grid array itself.
            if (data.PreprocessingSmoothingSteps > 0)
            {
              data.BusyStatus.BusyIndicatorText = "Smoothing elevations";
              for (var i = 0; i < data.PreprocessingSmoothingSteps; i++)
                smoothedSourceGrid = ElevationLayerVariables.Smooth(smoothedSourceGrid, _sourceLayer.GridLayer.NullValue, ct);
            }

            _smoothedSourceGrid = smoothedSourceGrid;
          });

          if (!_isClosing && _sourceLayer != null)
            await calculateAsync(ct);
        }
      }
      catch (OperationCanceledException)
      {
      }
    }

    private async Task calculateAsync(CancellationToken cancellationToken)
    {
      var data = Layer as DirectionalDepressionsData;
      data.BusyStatus.BusyIndicatorText = "Calculating depressions";
      var nullValue = _sourceLayer.GridLayer.NullValue;
      // The fit uses the opposite bearing of the user's direction, wrapped only when negative: 90
      // gives 270, 200 gives 20, 0 gives 180.
      var actualSlopeDirection = data.SlopeDirection - 180.0;
      if (actualSlopeDirection < 0)
        actualSlopeDirection += 360.0;
      var incomplete = false;
      var bestFit = await Task.Run(() =>
      {
        double gridArea;
        return ElevationGridToDirectionalStripsOfBestFit.CreateDirectionalStripsOfBestFit(
          _smoothedSourceGrid,
          _sourceLayer.GridLayer.Envelope,
          nullValue,
          _sourceLayer.GridLayer.PixelSize,
          actualSlopeDirection,
          data.PlaneStripWidth,
          DirectionalBestFitMethods.ManualSlopeRange,
          out incomplete,
          out gridArea,
          double.NaN,
          -99.9,
          0.0,
          20.0,
          progressChanged: null,
          cancellationToken: cancellationToken);
      });
      data.BusyStatus.ShowBusyIndicator = false;
      // A result arriving after closing began is dropped, so nothing is added to the map once the
      // window is closing.
      if (_isClosing)
        return;
      if (incomplete)
        Telemetry.TrackException(new NotImplementedException("Directional depressions does not have " +
          "any logic for limiting elevations around its Multi-Fit call. Bad developer - you ignored my comments."));
      var gridData = bestFit.DirectionalStripsOfBestFitGrid;
      if (gridData == null)
        return;

      var rasterStore = new RasterStoreFast(RasterDataTypes.Single, "FilledDirectionalDepressionsLayer")
      {
        Envelope = _sourceLayer.GridLayer.Envelope,
        UTMNS = _sourceLayer.GridLayer.UtmNS,
        UTMZone = _sourceLayer.GridLayer.UtmZone,
        ContinuousColorTable = ColorTablesLib.SelectedContinuousColorTable(),
        NullValue = nullValue,
        Grid = gridData
      };
      // The error map compares the fitted planes with the unsmoothed source raster, so smoothing
      // shapes the planes but not the elevations measured against them.
      var errorLayer = ElevationLayerVariables.CreateErrorFromPlaneMap(rasterStore, _sourceRasterStore, data.CalculateAbovePlaneAsPositive, "DirectionalDepressionsLayer");
      var errorGrid = errorLayer.GetGrid();
      // The comparison flips with the same flag that chose the error map's sign, applying a zero
      // threshold with the grid's null value as an argument.
      errorGrid = data.CalculateAbovePlaneAsPositive ?
        errorGrid.ReplaceIfValueGreaterOrEqualTo(0, 0, nullValue) : errorGrid.ReplaceIfValueLessOrEqualTo(0, 0, nullValue);
      errorLayer.SetGrid(errorGrid);
      errorLayer.ContinuousColorTable = ColorTablesLib.SelectedContinuousColorTable();
      data.ResultRasterStore = errorLayer;
      data.ResultBitmap = BitmapHelpers.CreateBitmapUsingContinuousColors(errorLayer);

      MapControl.AddRasterData(SLOPE_LAYER_NAME, data.ResultRasterStore.Envelope, data.ResultBitmap);
      // Opacity is held as a percentage, so 75 becomes 0.75 for the map.
      MapControl.SetLayerOpacity(SLOPE_LAYER_NAME, data.Opacity / 100.0);
    }

    public override void Clear()
    {
      MapControl.DeleteRasterLayer(SLOPE_LAYER_NAME);
    }

    protected override void OnLayerPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
      var data = Layer as DirectionalDepressionsData;

      base.OnLayerPropertyChanged(sender, args);

      switch (args.PropertyName)
      {
        case "PreprocessingSmoothingSteps":
          // Dropping the cached grid makes the next update rerun smoothing with the new step
          // count.
          _smoothedSourceGrid = null;
          break;
        case "Opacity":
          MapControl.SetLayerOpacity(SLOPE_LAYER_NAME, data.Opacity / 100.0);
          break;
      }
    }

    public override Window CreateControlWindow()
    {
      return new WindowDirectionalDepressions()
      {
        DataContext = Layer,
        Owner = ParentWindow
      };
    }

    /// <summary>
    /// Sets _isClosing, which makes UpdateAsync skip the plane fit and calculateAsync discard its
    /// result, and marks the busy status cancelled.
    /// </summary>
    public void OnClosing()
    {
      _isClosing = true;
      Layer.BusyStatus.IsCancelled = true;
      Layer.BusyStatus.ShowBusyIndicator = false;
    }
  }
}
