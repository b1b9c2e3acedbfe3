/*
 * Dialog bound to an AspectData that drives its AspectEditor. Loading starts the first
 * calculation, the smoothing slider writes the step count that triggers recalculation, and closing
 * cancels the worker and removes the temporary map layer. The close button can also export the
 * current result as a permanent aspect surface through LayerAddDesignElevation.
 */
using ControlLayerManagement;
using ControlLayerManagement.Commands;
using ControlLayerManagement.Models;
using MapLib;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls.Primitives;


namespace ControlAspect {
  /// <summary>
  /// Control window for an aspect overlay editor in the grade design application.
  /// See AspectEditor.cs and ShowMapOverlayAdd for details.
  /// </summary>
  public partial class WindowAspect : Window {
    /// <summary>
    /// Set during a thumb drag so the intermediate values, each of which would start a full
    /// recalculation, are skipped until the drag ends.
    /// </summary>
    private bool _sliderThumbDragging = false;

    public WindowAspect() {
      InitializeComponent();

      Loaded += onLoaded;
      Closing += onClosing;
      Closed += onClosed;
    }

    private AspectData _data => DataContext as AspectData;
    /// <summary>
    /// Requires DataContext to be an AspectData whose Editor is an AspectEditor.
    /// </summary>
    private AspectEditor _editor => _data.Editor as AspectEditor;

    private void onClosing(object sender, CancelEventArgs args) {
      _editor.OnClosing();
    }

    private void onClose(object sender, RoutedEventArgs args) {

      // Called before export so a worker still running cannot add its layer afterwards.
      _editor.OnClosing();

      // Nothing is exported when the option is off or no calculation has finished yet.
      if (_data.OutputSurfaceLayer) {
        var raster = _data.ResultRasterStore;

        if (raster != null) {

          // The surface reuses the result grid and colours, with the origin taken from the
          // envelope corner and the pixel size from the cell width; values are in degrees.
          Tuple<ElevationLayerVariables, ElevationLayerVariables, int, bool, SerializableGridLayer> args2 = Tuple.Create (
            new ElevationLayerVariables {
              DataUnits = "DEGREES",
              GridLayer = new SerializableGridLayer {
                Grid = raster.GetGrid (),
                UtmNS = raster.UTMNS,
                UtmZone = raster.UTMZone,
                Origin = new Point (raster.Envelope.X, raster.Envelope.Y),
                PixelSize = raster.CellWidth,
                NullValue = raster.NullValue,
              },
              DisplayName = "Aspect",
              SurfaceType = SurfaceType.AspectSurface,
              SourceColorTableList = raster.ColorTableList,
              SourceContinuousColorTable = raster.ContinuousColorTable,
              ElevationBitmap = _data.ResultBitmap
            },//ElevationLayerVariables
            (ElevationLayerVariables)null,
            0, true, (SerializableGridLayer)null);

          LayerAddDesignElevation.Execute (args2, _editor.MapControl);
        }
      }

      Close ();
    }

    private void onLoaded (object sender, System.EventArgs args) {
      _editor.Update ();
    }

    private void onClosed (object sender, System.EventArgs args) {
      // Drops the temporary layer; an exported surface is a separate layer.
      _editor.Clear ();
    }

    private void onApply (object sender, RoutedEventArgs e) {
      
    }

    private void sliderSmoothing_DragCompleted (object sender, DragCompletedEventArgs e) {
      // The cast truncates, e.g. 3.7 becomes 3 steps.
      _data.PreprocessingSmoothingSteps = (int)sliderSmoothing.Value;
      _sliderThumbDragging = false;
    }

    private void sliderSmoothing_DragStarted (object sender, DragStartedEventArgs e) {
      _sliderThumbDragging = true;
    }

    /// <summary>
    /// Clicks and keyboard changes apply at once; changes during a drag wait for DragCompleted.
    /// </summary>
    private void sliderSmoothing_ValueChanged (object sender, RoutedPropertyChangedEventArgs<double> e) {
      if (_sliderThumbDragging)
        return;

      _data.PreprocessingSmoothingSteps = (int)sliderSmoothing.Value;
    }
  } // class
}
