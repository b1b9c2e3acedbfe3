/*
 * Dialog that drives the slope editor. Loading resets the clip mode and starts a slope run, each
 * clip button sets a mode and reruns, and the smoothing slider writes its step count to the layer,
 * which makes the editor smooth the grid again. Both close paths tell the editor to stop drawing.
 * The close button can first add the current result as a new slope elevation layer. Once the
 * window has closed, the temporary map layer is removed.
 */
using ControlLayerManagement.Commands;
using ControlLayerManagement.Models;
using CommonLib;
using MapLib;
using System;
using System.Windows;
using System.Windows.Controls;

namespace ControlSlope
{
    /// <summary>
    /// Interaction logic for WindowSlope.xaml
    /// </summary>
    public partial class WindowSlope : Window
    {
        /// <summary>
        /// True while the slider thumb is dragged. Each write of a changed step count starts a new
        /// run, so during a drag the value is written once, at DragCompleted, and not on every
        /// tick.
        /// </summary>
        private bool _sliderThumbDragging = false;

        public WindowSlope()
        {
            InitializeComponent();
            Loaded += onLoaded;
            Closing += onClosing;
            Closed += onClosed;
        }

        /// <summary>
        /// DataContext is the SlopeData assigned by SlopeEditor.CreateControlWindow, whose Editor
        /// is that same editor.
        /// </summary>
        private SlopeData _data { get { return DataContext as SlopeData; } }
        private SlopeEditor _editor { get { return _data.Editor as SlopeEditor; } }

        // Propagate the closing event to the editor
        private void onClosing(object sender, System.ComponentModel.CancelEventArgs args)
        {
            _editor.OnClosing();
        }

        /// <summary>
        /// Close() below raises Closing, so onClosing calls OnClosing a second time.
        /// </summary>
        private void onClose(object sender, RoutedEventArgs args)
        {
            _editor.OnClosing();
            if (_data.OutputSurfaceLayer)
            {
                var rasterStore = _data.ResultRasterStore;
                // Null while a run is in progress, since Update clears it, or when no surface was
                // active. In either case nothing is added.
                if (rasterStore != null)
                {
                    // The grid's origin is the envelope's X and Y, and its cell width becomes the
                    // pixel size.
                    var layer = new ElevationLayerVariables
                    {
                        GridLayer = new SerializableGridLayer
                        {
                            Grid = rasterStore.GetGrid(),
                            UtmNS = rasterStore.UTMNS,
                            UtmZone = rasterStore.UTMZone,
                            PixelSize = rasterStore.CellWidth,
                            Origin = new System.Windows.Point(rasterStore.Envelope.X, rasterStore.Envelope.Y),
                            NullValue = rasterStore.NullValue,
                        },
                        DisplayName = "Slope",
                        SurfaceType = SurfaceType.SlopeSurface,
                        SourceColorTableList = rasterStore.ColorTableList,
                        SourceContinuousColorTable = rasterStore.ContinuousColorTable,
                        ElevationBitmap = _data.ResultBitmap,
                    };
                    var data = Tuple.Create(layer, default(ElevationLayerVariables), 0, true, default(SerializableGridLayer));
                    LayerAddDesignElevation.Execute(data, _editor.MapControl);
                }
            }

            Close();
        }

        private void onLoaded(object sender, EventArgs args)
        {
            // Every load starts unclipped, whatever mode was left from an earlier session.
            _data.CurrentRangeClipMode = RangeClipMode.NoClip;
            _editor.Update();
        }

        private void onClosed(object sender, EventArgs args)
        {
            _editor.Clear();
        }

        private void onApply(object sender, RoutedEventArgs args)
        {
        }

        private void buttonClipInside_Click(object sender, RoutedEventArgs e)
        {
            _data.CurrentRangeClipMode = RangeClipMode.ClipInternal;
            _editor.Update();
        }

        private void buttonClipOutside_Click(object sender, RoutedEventArgs e)
        {
            _data.CurrentRangeClipMode = RangeClipMode.ClipExternal;
            _editor.Update();
        }

        private void buttonClipNone_Click(object sender, RoutedEventArgs e)
        {
            _data.CurrentRangeClipMode = RangeClipMode.NoClip;
            _editor.Update();
        }

        private void sliderSmoothing_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            // The cast truncates, so a slider value of 3.7 becomes 3 steps.
            _data.PreprocessingSmoothingSteps = (int)sliderSmoothing.Value;
            _sliderThumbDragging = false;
        }

        private void sliderSmoothing_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
        {
            _sliderThumbDragging = true;
        }

        /// <summary>
        /// Changes made without dragging the thumb are written at once. Changes made during a drag
        /// are left for DragCompleted.
        /// </summary>
        private void sliderSmoothing_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_sliderThumbDragging)
                return;
            _data.PreprocessingSmoothingSteps = (int)sliderSmoothing.Value;
        }
    }
}
