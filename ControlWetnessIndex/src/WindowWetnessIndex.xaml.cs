using ControlLayerManagement.Commands;
using ControlLayerManagement.Models;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;


namespace ControlWetnessIndex
{
    /// <summary>
    /// Interaction logic for WindowWetnessIndex.xaml
    /// </summary>
    public partial class WindowWetnessIndex : Window
    {
        private bool _sliderThumbDragging = false;

        /// <summary>
        /// Constructor for the wetness index window
        /// </summary>
        public WindowWetnessIndex()
        {
            InitializeComponent();

            // Update runs on Loaded because _editor depends on the DataContext, which is assigned
            // after construction.
            Loaded += onLoaded;
            Closing += onClosing;
            Closed += onClosed;
        }


        //
        // Private Properties
        //
        private WetnessIndexData _data => DataContext as WetnessIndexData;
        private WetnessIndexEditor _editor => _data.Editor as WetnessIndexEditor;


        /// <summary>
        /// Triggered when shutting down, closes the editor window
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void onClosing(object sender, System.ComponentModel.CancelEventArgs args)
        {
            _editor.OnClosing();
        }

        /// <summary>
        /// Triggered when the close button is clicked. Passes the given input layer to a new elevation layer if specified.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void onClose(object sender, RoutedEventArgs args)
        {
            // Called here as well as in onClosing, so OnClosing runs twice; the second call only
            // sets the flags again.
            _editor.OnClosing();

            // The result is saved only if a run has finished. Anything still in progress when
            // Close is pressed is dropped.
            if (_data.OutputSurfaceLayer) {
                var resultRasterStore = _data.ResultRasterStore;
                if (resultRasterStore != null) {
                    var variables = new ElevationLayerVariables {
                        GridLayer = new MapLib.SerializableGridLayer {
                            Grid = resultRasterStore.GetGrid(),
                            UtmNS = resultRasterStore.UTMNS,
                            UtmZone = resultRasterStore.UTMZone,
                            PixelSize = resultRasterStore.CellWidth,
                            Origin = new Point(resultRasterStore.Envelope.X, resultRasterStore.Envelope.Y),
                            NullValue = resultRasterStore.NullValue
                        },
                        DisplayName = "Hillslope Wetness Index",
                        SurfaceType = SurfaceType.WetnessIndexSurface,
                        SourceColorTableList = resultRasterStore.ColorTableList,
                        SourceContinuousColorTable = resultRasterStore.ContinuousColorTable,
                        ElevationBitmap = _data.ResultBitmap
                    };

                    // Builds a permanent elevation layer from the temporary result, reusing its
                    // grid, georeference and bitmap.
                    LayerAddDesignElevation.Execute(Tuple.Create(
                        variables, (ElevationLayerVariables)null, 0, true, (MapLib.SerializableGridLayer)null), _editor.MapControl);
                }
            }

            Close();
        }

        /// <summary>
        /// Triggered when the window opens, runs editor's update method
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void onLoaded(object sender, EventArgs args)
        {
            _editor.Update();
        }

        /// <summary>
        /// Triggered when the window closes, runs editor's clear method
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void onClosed(object sender, EventArgs args)
        {
            // Removes the temporary overlay every time the window closes, whether or not the
            // result was saved.
            _editor.Clear();
        }


        /// <summary>
        /// Triggered when the apply button is clicked, does nothing
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void onApply(object sender, RoutedEventArgs args)
        {
        }

        /// <summary>
        /// Updates the smoothing value when the slider thumb is dropped
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void sliderSmoothing_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            // Commits the value once, when the drag ends, so that each step does not start a new
            // recalculation.
            _data.PreprocessingSmoothingSteps = (int)sliderSmoothing.Value;
            _sliderThumbDragging = false;
        }

        /// <summary>
        /// Updates the smoothing value when the slider thumb is picked up
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void sliderSmoothing_DragStarted(object sender, DragStartedEventArgs e)
        {
            _sliderThumbDragging = true;
        }

        /// <summary>
        /// Updates the smoothing value when the slider thumb is dragged
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void sliderSmoothing_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // While the thumb is dragging, ValueChanged is ignored, so only clicks and keyboard
            // changes take effect straight away.
            if (_sliderThumbDragging) return;
            _data.PreprocessingSmoothingSteps = (int)sliderSmoothing.Value;
        }
    }
}
