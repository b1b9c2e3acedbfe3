using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using ControlLayerManagement.Models;
using ControlLayerManagement.Commands;

namespace ControlOverlays
{
    /// <summary>
    /// Interaction logic for WindowShiftLayerControls.xaml
    /// </summary>
    public partial class WindowShiftLayerControls : Window
    {
        public WindowShiftLayerControls()
        {
            InitializeComponent();
            Closing += onClosing;
            Closed += onClosed;
        }

        /// <summary>
        /// Convenience.
        /// </summary>
        private ShiftLayerData _data => DataContext as ShiftLayerData;

        /// <summary>
        /// Convenience. Honestly, the shift editor isn't a "control."
        /// </summary>
        private ShiftLayerEditor _editor => _data.Editor as ShiftLayerEditor;

        /// <summary>
        /// Click this once this window is open to calculate the shifted surface.
        /// </summary>
        private void onClickApply(object sender, RoutedEventArgs args)
        {
            // Calculates the shifted surface for preview; the result layer is only saved when
            // Close is clicked.
            _editor.Calculate();
        }

        /// <summary>
        /// Click this once you have seen what your deltas look like.
        /// </summary>
        private async void onClickClose(object sender, RoutedEventArgs args)
        {
            // Without a result yet, the editor is updated first so closing still produces a result
            // to save.
            if (_data.ResultRasterStore == null)
            {
                await _editor.UpdateAsync();
            }
            // Runs after the update and before the result is read, so the preview is gone before
            // the layer is added.
            _editor.Clear();

			// Save the layer to the project.
			var newRasterStore = _data.ResultRasterStore;
            if (newRasterStore != null)
            {
                // The busy indicator stays up while the output layer is built and added.
                using (_data.BusyStatus.Start("Shifting", false, TimeSpan.FromSeconds(0.5), 0, true))
                {
                    // Output a new layer.
                    var layerVariables = _data.SurfaceLayer;
                    // Removing an existing " (shifted)" before appending it keeps names from
                    // stacking, so "Dem (shifted)" stays "Dem (shifted)".
                    ElevationLayerVariables outputSurface = new ElevationLayerVariables()
                    {
                        DataUnits = "METERS",
                        SurfaceType = layerVariables.SurfaceType,
                        DisplayName = $"{layerVariables.DisplayName.Replace(" (shifted)","")} (shifted)",
                        GridLayer = new MapLib.SerializableGridLayer()
                        {
                            Grid = newRasterStore.GetGrid(),
                            Origin = new System.Windows.Point(newRasterStore.Envelope.X,
                                            newRasterStore.Envelope.Y),
                            UtmZone = layerVariables.GridLayer.UtmZone,
                            UtmNS = layerVariables.GridLayer.UtmNS,
                            NullValue = newRasterStore.NullValue,
                            PixelSize = newRasterStore.CellWidth
                        },
                    };

                    // A null original layer adds a new layer; passing the source layer makes the
                    // result replace it.
                    ElevationLayerVariables originalLayer = _data.OutputNewSurface ? null : layerVariables;
                    LayerAddDesignElevation.Execute(Tuple.Create(outputSurface, originalLayer, 0, true, (MapLib.SerializableGridLayer)null), _editor.MapControl);
                }
            }

            // Closing also raises Closing and Closed, which run OnClosing and Clear again on the
            // editor.
            Close();
        }

        /// <summary>
        /// I haven't put a reset button, you'll have to close the window
        /// or modify the surface layer.
        /// </summary>
        private void onClickCancel(object sender, RoutedEventArgs args)
        {
            Close();
        }

        /// <summary>
        /// Lets the editor react to the window closing.
        /// </summary>
        private void onClosing(object sender, CancelEventArgs args)
        {
            // Closing runs before Closed, so the editor sees OnClosing before its final Clear.
            _editor.OnClosing();
        }

        private void onClosed(object sender, EventArgs args)
        {
            _editor.Clear();
        }
    }
}
