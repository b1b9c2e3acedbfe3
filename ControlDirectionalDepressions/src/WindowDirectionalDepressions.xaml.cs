/*
 * Hosts the settings window for a directional depressions overlay, whose DataContext must be a
 * DirectionalDepressionsData whose editor is a DirectionalDepressionsEditor. Loading and Apply run
 * an update, closing stops any running update, and once the window is closed the temporary raster
 * is deleted. The close handler can also turn the current result into a design elevation layer
 * before closing.
 */
using System;
using System.ComponentModel;
using System.Windows;
using ControlLayerManagement.Commands;
using ControlLayerManagement.Models;
using MapLib;

namespace ControlDirectionalDepressions
{
  /// <summary>
  /// Interaction logic for WindowDirectionalDepressions.xaml
  /// </summary>
  public partial class WindowDirectionalDepressions : Window
  {
    public WindowDirectionalDepressions()
    {
      InitializeComponent();
      Loaded += onLoaded;
      Closing += onClosing;
      Closed += onClosed;
    }

    /// <summary>
    /// Both are read again from DataContext on every use; if it is null, _editor throws
    /// NullReferenceException.
    /// </summary>
    DirectionalDepressionsData _data => DataContext as DirectionalDepressionsData;
    DirectionalDepressionsEditor _editor => _data.Editor as DirectionalDepressionsEditor;

    private void onClosing(object sender, CancelEventArgs args)
    {
      _editor.OnClosing();
    }

    private void onClose(object sender, RoutedEventArgs args)
    {
      _editor.OnClosing();

      // Export happens only when the option is on and a result exists; otherwise the window just
      // closes.
      if (_data.OutputSurfaceLayer)
      {
        var r = _data.ResultRasterStore;
        if (r != null)
        {
          var layerData = new ElevationLayerVariables { DataUnits = "METERS" };
          // The new layer takes its pixel size from the result raster's cell width and its origin
          // from the X and Y of that raster's envelope.
          layerData.GridLayer = new SerializableGridLayer
          {
            Grid = r.GetGrid(),
            UtmNS = r.UTMNS,
            UtmZone = r.UTMZone,
            PixelSize = r.CellWidth,
            Origin = new Point(r.Envelope.X, r.Envelope.Y),
            NullValue = r.NullValue
          };
          layerData.DisplayName = "Directional Depressions";
          layerData.SurfaceType = SurfaceType.DesignSurface;
          layerData.SourceColorTableList = r.ColorTableList;
          layerData.SourceContinuousColorTable = r.ContinuousColorTable;
          layerData.ElevationBitmap = _data.ResultBitmap;
          var layerTuple = new Tuple<ElevationLayerVariables, ElevationLayerVariables, int, bool, SerializableGridLayer>
            (layerData, null, 0, true, null);
          LayerAddDesignElevation.Execute(layerTuple, _editor.MapControl);
        }
      }
      // Close raises Closing, which calls OnClosing a second time, and then Closed, which removes
      // the temporary raster.
      Close();
    }

    private void onLoaded(object sender, EventArgs args)
    {
      _editor.Update();
    }

    private void onClosed(object sender, EventArgs args)
    {
      _editor.Clear();
    }

    private void onApply(object sender, RoutedEventArgs args)
    {
      _editor.Update();
    }
    private void mouseRotationStoppedEvent(object sender, EventArgs e)
    {

    }
  }
}
