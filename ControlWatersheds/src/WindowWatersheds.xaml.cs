/*
 * Code-behind for a watershed dialog whose DataContext is a WatershedsData with a WatershedsEditor
 * as its Editor. Window events drive the editor: loading calls Update, closing calls OnClosing and
 * the closed event calls Clear. The close handler can also add the result raster as a new
 * elevation layer on the editor's map before closing. The smoothing slider feeds
 * PreprocessingSmoothingSteps.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.ComponentModel;

using MapLib;

namespace ControlWatersheds
{
    /// <summary>
    /// Interaction logic for WindowWatersheds.xaml
    /// </summary>
    public partial class WindowWatersheds : Window
    {
        /// <summary>
        /// True while the slider thumb is being dragged, so intermediate values are not pushed to
        /// the data.
        /// </summary>
        private bool _sliderThumbDragging = false;

        public WindowWatersheds()
        {
            InitializeComponent();

            Loaded += onLoaded;
            Closing += onClosing;
            Closed += onClosed;
        }

        /// <summary>
        /// Both properties read DataContext on every access. _data is null when DataContext is not
        /// a WatershedsData.
        /// </summary>
        private WatershedsData _data { get { return DataContext as WatershedsData; } }
        private WatershedsEditor _editor { get { return _data.Editor as WatershedsEditor; } }

        private void onClosing(object sender, CancelEventArgs args)
        {
            _editor.OnClosing();
        }

        /// <summary>
        /// Adds a layer only when OutputSurfaceLayer is set and a result store exists. The grid,
        /// UTM zone, origin, cell size, null value and colour tables are copied from the store.
        /// Close() then raises Closing, so OnClosing runs a second time through onClosing.
        /// </summary>
        private void onClose(object sender, RoutedEventArgs args)
        {
            _editor.OnClosing();

            if (_data.OutputSurfaceLayer)
            {
                RasterStore store = _data.ResultRasterStore;

                if (store != null)
                {
                    ControlLayerManagement.Models.ElevationLayerVariables layerVars = new ControlLayerManagement.Models.ElevationLayerVariables()
                    {
                        DisplayName = "Watersheds",
                        SurfaceType = ControlLayerManagement.Models.SurfaceType.WatershedSurface,
                        GridLayer = new SerializableGridLayer()
                        {
                            Grid = store.GetGrid(),
                            UtmNS = store.UTMNS,
                            UtmZone = store.UTMZone,
                            Origin = new Point(store.Envelope.X, store.Envelope.Y),
                            PixelSize = store.CellWidth,
                            NullValue = store.NullValue,
                        },
                        SourceColorTableList = store.ColorTableList,
                        SourceContinuousColorTable = store.ContinuousColorTable,
                        ElevationBitmap = _data.ResultBitmap,
                    };

                    var commandArgs = Tuple.Create<ControlLayerManagement.Models.ElevationLayerVariables,
                                                   ControlLayerManagement.Models.ElevationLayerVariables,
                                                   int, bool, SerializableGridLayer>(layerVars, null, 0, true, null);
                    ControlLayerManagement.Commands.LayerAddDesignElevation.Execute(commandArgs, _editor.MapControl);
                }
            }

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
        }

        /// <summary>
        /// Pushes the final value once the drag ends. The (int) cast truncates, so 3.8 becomes 3.
        /// </summary>
        private void sliderSmoothing_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            _data.PreprocessingSmoothingSteps = (int)sliderSmoothing.Value;
            _sliderThumbDragging = false;
        }

        private void sliderSmoothing_DragStarted(object sender, DragStartedEventArgs e)
        {
            _sliderThumbDragging = true;
        }

        /// <summary>
        /// Value changes from clicks on the track or from the keyboard arrive without a drag and
        /// are applied at once.
        /// </summary>
        private void sliderSmoothing_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_sliderThumbDragging) { return; }
            _data.PreprocessingSmoothingSteps = (int)sliderSmoothing.Value;
        }
    }
}
