/*
 * Code-behind for the resample tool window, with the layer's ResampleLayerData as its DataContext.
 * On load it preselects the cell-size option that matches the finest surface in the project. The
 * Apply button starts the editor's run. Closing cancels that run through the editor, and Closed
 * clears the editor and hides the busy indicator. Every handler reaches its data through
 * DataContext and reaches the editor through that data's Editor property, so the window holds no
 * state of its own.
 */
using System.Windows;
using ControlLayerManagement.Models;
using System;
using System.Linq;
using System.Windows.Controls;
using CommonLib.HelperCode;
using MapLib;

namespace ControlResampleLayers
{
    /// <summary>
    /// Interaction logic for WindowResampleLayerControls.xaml
    /// </summary>
    public partial class WindowResampleLayerControls
    {

        public WindowResampleLayerControls()
        {
            InitializeComponent();

            Loaded += windowResampleLayerControls_Loaded;

            Closing += onClosing;
            Closed += onClosed;
        }

        void windowResampleLayerControls_Loaded(object sender, RoutedEventArgs e)
        {
            // The null-conditional chain lets the window open with no data or no surfaces, in
            // which case the current selection is kept.
            var surfaces = _data?.ProjVars?.ElevationLayers?.OfType<ElevationLayerVariables>()?.ToList();
            if (surfaces != null && surfaces.Any())
            {
                var surfaceCellSizes = surfaces.Select(l => l.GridLayer.PixelSize);
                // Uses the smallest (finest) cell size across all surfaces and snaps it to a size
                // the grid helpers accept. For example, surfaces of 2 and 5 give Min 2 before
                // snapping.
                var cellSize = MapLib.GridHelpers.GetNearestAcceptableGridCellSize(surfaceCellSizes.Min());
                // Selects the option whose size equals the snapped value, or keeps the current
                // selection if no option matches exactly.
                this._data.SelectedPixelSize = _data.SurfacingPixelSizeOptions.FirstOrDefault(p => p.Item1 == cellSize) ?? _data.SelectedPixelSize;

                
            }
        }

        #region Private Helper Methods and Properties
        ResampleLayerData _data
        {
            get { return DataContext as ResampleLayerData; }
        }

        ResampleLayerEditor _editor
        {
            // Null when the data's Editor is not a ResampleLayerEditor.
            get { return _data.Editor as ResampleLayerEditor; }
        }
        #endregion



       
        #region Window Events
        private void onClickApply(object sender, RoutedEventArgs args)
        {
            _editor.Calculate();
        }
        private void onClickClose(object sender, RoutedEventArgs args)
        {
            Close();
        }

        private void onClickCancel(object sender, RoutedEventArgs args)
        {
            Close();
        }

        private void onClosing(object sender, System.ComponentModel.CancelEventArgs args)
        {
            // Runs while the window is still open, so the editor sets its closing flag before any
            // queued completion handler can call Close on the window.
            _editor.OnClosing();
        }

        private void onClosed(object sender, EventArgs args)
        {
            _editor.Clear();
            _data.BusyStatus.ShowBusyIndicator = false;
        }

        #endregion

        private void comboBoxSelectedPixelSize_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Becomes null if the selected item is not a Tuple<double, string>.
            _data.SelectedPixelSize = comboBoxSelectedPixelSize.SelectedItem as Tuple<double, string>;
        }
    }
}
