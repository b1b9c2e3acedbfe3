/*
 * Computes an aspect grid, the direction of steepest slope per cell, from the project's active
 * elevation surfaces on a BackgroundWorker and shows it as a temporary grey-scale map layer. Each
 * Update clears the old result, then the worker resolves a source surface, smooths it the
 * configured number of times and derives the aspect grid. The completion handler, back on the UI
 * thread, wraps the grid in a RasterStore georeferenced like the source and adds it to the map.
 * The source surface and smoothed grid are cached across updates; Update(true) and a
 * smoothing-step change invalidate them, and OnClosing stops any pending result from reaching the
 * map.
 */
using ControlLayerManagement;
using ControlLayerManagement.Models;
using ControlOverlays;
using MapLib;
using Mapper;
using Mapper.HelperCode;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using GradeDesignProjectVariables;


namespace ControlAspect {
  /// <summary>
  /// Editor for an aspect overlay in the grade design application. Implements the
  /// OverlayEditor interface. See OverlayEditor.cs and ControlOverlays.ShowMapOverlayAdd
  /// for details.
  /// </summary>  
  public class AspectEditor : OverlayEditor {
    public const string ASPECT_LAYER_NAME = "Aspect Layer (Temporary)";

    private ElevationLayerVariables _sourceLayer;
    private double[,] _sourceGrid;
    private double[,] _smoothedSourceGrid;

    /// <summary>
    /// Set by OnClosing and read in the completion handler, hence volatile.
    /// </summary>
    private volatile bool _isClosing;
    private BackgroundWorker _worker;
    /// <summary>
    /// A new Update can start a worker while an older one still runs, so the smoothing cache is
    /// read and rebuilt under this lock.
    /// </summary>
    private readonly object _smoothingLock = new object ();
    /// <summary>
    /// Step count the cached smoothed grid was built with.
    /// </summary>
    private int _smoothedSteps;

    public AspectEditor (MapControl mapper, AspectData layer) : base (mapper, layer) { }

    public RasterStore ResultRasterStore => ((AspectData)Layer).ResultRasterStore;

    public override MappingCursorType CreateCursor => MappingCursorType.Default;
    public override MappingCursorType EditCursor => MappingCursorType.Default;

    //
    // Parameterless Update() triggers recalculation
    //
    public override void Update () {
      // Re-enables updates after a close, unlike Update(bool), which returns early while closing.
      _isClosing = false;

      var data = Layer as AspectData;

      // sanity
      Clear ();
      data.ResultRasterStore = null;
      data.ResultBitmap = null;

      double[,] aspect = null;
      // Captured on the UI thread so the worker uses the step count current when Update was
      // called.
      var steps = data.PreprocessingSmoothingSteps;

      var worker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
      data.BusyStatus.ShowBusyIndicator = true;
      data.BusyStatus.BusyIndicatorProgressValue = 0;

      // DoWork is where the aspect grid is calculated.
      worker.DoWork += delegate (object sender, DoWorkEventArgs e) {

        // The source is resolved only when nothing is cached, that is on the first run or after
        // Update(true).
        if (_sourceLayer == null) {

          data.BusyStatus.BusyIndicatorText = "Preprocessing elevations...";

          List<ElevationLayerVariables> layers = data.GetActiveRealSurfaces ();
          if (layers.Count > 1) {
            _sourceLayer = ElevationLayerVariables.CombineSurfaces (layers);
          }
          else if (layers.Count == 1) {
            _sourceLayer = layers[0];
          }

          // No active surface leaves aspect null, so the completion handler adds nothing.
          if (_sourceLayer == null)
            return;

          _sourceGrid = _sourceLayer.GridLayer.Grid;
          _smoothedSourceGrid = null;
        }

        double[,] smoothedSource;
        lock (_smoothingLock) {
          // Rebuilt from the unsmoothed grid whenever the count differs, e.g. a cache built with 5
          // steps and a new value of 3 gives 3 fresh passes, not a reuse of the 5-step result.
          if (_smoothedSourceGrid == null || _smoothedSteps != steps) {
            var smoothedGrid = _sourceGrid;

            // With zero steps the cache holds the source grid itself.
            if (steps > 0) {
              data.BusyStatus.BusyIndicatorText = "Smoothing elevations...";

              for (var i = 0; i < steps; i++) {
                smoothedGrid = ElevationLayerVariables.Smooth (smoothedGrid, _sourceLayer.GridLayer.NullValue);
              }
            }

            _smoothedSourceGrid = smoothedGrid;
            _smoothedSteps = steps;
          }
          smoothedSource = _smoothedSourceGrid;
        }

        data.BusyStatus.BusyIndicatorText = "Calculating aspect...";

        // Runs outside the lock on the local copy, so a concurrent rebuild of the cache does not
        // alter this result.
        aspect = ElevationLayerVariables.GetMaxSlopeDirectionsGrid (smoothedSource, _sourceLayer.GridLayer.NullValue);
      };//elevation processing  
      
      // RunWorkerCompleted is where we add the layer to the mapper.
      worker.RunWorkerCompleted += delegate (object sender, RunWorkerCompletedEventArgs e) {
        // A worker replaced by a newer Update is ignored, so it neither hides the newer busy
        // indicator nor adds an outdated layer.
        if (_worker != worker)
          return;
        data.BusyStatus.ShowBusyIndicator = false;
        _worker = null;

        if (_isClosing)
          return;

        // Also null when DoWork threw, because aspect is assigned only at its end.
        if (aspect == null) {
          return;
        }

        // Zone, hemisphere, envelope and null value come from the source so the aspect cells line
        // up with it.
        var aspectRaster = new RasterStore (RasterDataTypes.Double, "Aspect (temp)") {
          UTMNS = _sourceLayer.GridLayer.UtmNS,
          UTMZone = _sourceLayer.GridLayer.UtmZone,
          Envelope = _sourceLayer.GridLayer.Envelope,
          NullValue = _sourceLayer.GridLayer.NullValue,
        };

        aspectRaster.SetGrid (aspect);
        aspectRaster.ColorTableList = null;
        // Only "N" selects the northern table; any other value gets the southern one.
        aspectRaster.ContinuousColorTable = aspectRaster.UTMNS == "N"
                                              ? ColorTablesLib.GreyScaleAspectContinuousColorTableNorthernHemisphere ()
                                              : ColorTablesLib.GreyScaleAspectContinuousColorTableSouthernHemisphere ();

        data.ResultRasterStore = aspectRaster;
        data.ResultBitmap = BitmapHelpers.CreateBitmapUsingContinuousColors (aspectRaster);
        MapControl.AddRasterData (ASPECT_LAYER_NAME, data.ResultRasterStore.Envelope, data.ResultBitmap);
        // Opacity is a percentage, e.g. 75 gives 0.75.
        MapControl.SetLayerOpacity (ASPECT_LAYER_NAME, data.Opacity / 100.0);
      };

      _worker = worker;
      worker.RunWorkerAsync ();      
    }

    //
    // Update() with a flag to indicate whether contributing surfaces changed
    //
    public void Update (bool surfacesChanged) { 
      if (_isClosing)
        return;

      if (surfacesChanged) {
        _sourceLayer = null;
        _smoothedSourceGrid = null;
      }

      Update ();
    }

    /// <summary>
    /// Removes only the map layer; the results stored in AspectData stay.
    /// </summary>
    public override void Clear () { MapControl.DeleteRasterLayer (ASPECT_LAYER_NAME); }

    protected override void OnLayerPropertyChanged (object sender, PropertyChangedEventArgs args) {
      var data = Layer as AspectData;

      base.OnLayerPropertyChanged (sender, args);

      string propName = args.PropertyName;

      switch (propName) {
      case nameof (AspectData.PreprocessingSmoothingSteps):
        // Forces fresh smoothing before the restart.
        _smoothedSourceGrid = null;
        Update ();
        break;

      case nameof (AspectData.Opacity):
        // Opacity changes only restyle the existing layer, without recalculation.
        MapControl.SetLayerOpacity (ASPECT_LAYER_NAME, data.Opacity / 100.0);
        break;
      }
    }

    public override Window CreateControlWindow () { return new WindowAspect { DataContext = Layer, Owner = ParentWindow }; }

    public void OnClosing () {
      _isClosing = true;
      
      if (_worker != null) {
        _worker.CancelAsync ();
      }

      Layer.BusyStatus.ShowBusyIndicator = false;
    }
  } // class
}
