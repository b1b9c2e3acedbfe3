/*
 * Dialog bound to a DepressionsData layer that drives its DepressionsEditor through the window's
 * lifetime. Loading runs a computation; closing stops background publishing and removes the
 * temporary map layer. The close action either explains that no depressions were found or, when an
 * output layer was requested, copies the result raster into a new depression elevation layer and
 * adds it through the layer-management command.
 */
using System.ComponentModel;
using System.Windows;
using ControlLayerManagement.Models;
using MapLib;

namespace ControlDepressions
{
    /// <summary>
    /// Interaction logic for WindowDepressions.xaml
    /// </summary>
    public partial class WindowDepressions : Window
    {
        public WindowDepressions()
        {
            InitializeComponent();
            // The handlers reach the editor through DataContext, which the editor's
            // CreateControlWindow sets.
            Loaded += onLoaded;
            Closing += onClosing;
            Closed += onClosed;
        }

        /// <summary>
        /// Both are resolved from DataContext on every access, so using them fails if the context
        /// is not a DepressionsData whose Editor is a DepressionsEditor.
        /// </summary>
        private DepressionsData _data { get { return DataContext as DepressionsData; } }
        private DepressionsEditor _editor { get { return _data.Editor as DepressionsEditor; } }

        private void onClosing(object sender, CancelEventArgs args)
        {
            // Closing is raised before Closed, so the editor stops publishing results before its
            // layer is deleted.
            _editor.OnClosing();
        }

        private void onClose(object sender, RoutedEventArgs args)
        {
            // A zero area means the last computation found no depression cells or has not
            // finished, since Update resets the area to 0.
            if (_data.OutputSurfaceLayer && _data.DepressionAreaM2 == 0)
            {
                string msg = "No depressions found, so skipping layer creation.";
                if (_data.FilterDepressions && _data.MinDepressionsDepth > 0)
                {
                    msg += "\nTry decreasing your minimum depression depth next time.";
                }
                MessageBox.Show(this, msg, "Not creating output layer", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            else if(_data.OutputSurfaceLayer)
            {
                var rasterStoreOutput = _data.ResultRasterStore;
                // Null while no computation has finished; then nothing is created and the window
                // just closes.
                if (rasterStoreOutput != null)
                {
                    var sglOutput = new SerializableGridLayer
                    {
                        Grid = rasterStoreOutput.GetGrid(),
                        UtmNS = rasterStoreOutput.UTMNS,
                        UtmZone = rasterStoreOutput.UTMZone,
                        PixelSize = rasterStoreOutput.CellWidth,
                        Origin = new System.Windows.Point(rasterStoreOutput.Envelope.X, rasterStoreOutput.Envelope.Y),
                        NullValue = rasterStoreOutput.NullValue
                    };

                    var elev = new ElevationLayerVariables
                    {
                        GridLayer = sglOutput,
                        DisplayName = "Depressions",
                        DataUnits = "METERS",
                        SurfaceType = SurfaceType.DepressionSurface,
                        SourceColorTableList = rasterStoreOutput.ColorTableList,
                        SourceContinuousColorTable = rasterStoreOutput.ContinuousColorTable,
                        ElevationBitmap = _data.ResultBitmap,
                    };

                    // The command takes its arguments as a tuple: the new layer first, then null,
                    // 0, true and null.
                    var args2 = System.Tuple.Create(elev, null as ElevationLayerVariables, 0, true, null as SerializableGridLayer);
                    ControlLayerManagement.Commands.LayerAddDesignElevation.Execute(args2,_editor.MapControl);
                }
            }

            // Close raises Closing and Closed, which stop the editor and remove the temporary
            // layer.
            Close();
        }

        private void onLoaded(object sender, System.EventArgs args)
        {
            // Starts the first computation as soon as the window has loaded.
            _editor.Update();
        }

        private void onClosed(object sender, System.EventArgs args)
        {
            // Deletes only the temporary map layer; an output layer added by the close action is
            // separate and stays.
            _editor.Clear();
        }

        private void onApply(object sender, RoutedEventArgs args)
        {
        }
    }
}
