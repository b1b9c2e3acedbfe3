/*
 * Code-behind for the surface design window, whose DataContext must be a PlaneOfBestFitData with a
 * PlaneOfBestFitEditor as its Editor. It sends telemetry for opening, applying, cancelling,
 * changing the selection mode and closing. Clear buttons and tab changes are forwarded to the
 * editor. On close, the designed surfaces are deleted unless OK was pressed; after OK the editor's
 * ResizeRect and CacheProperties run instead. On either path the temporary marks, the cut/fill
 * surface and the warning layer are then removed.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ControlPlaneOfBestFit
{
    /// <summary>
    /// Interaction logic for WindowSurfaceDesign.xaml
    /// </summary>
    public partial class WindowSurfaceDesign : Window
    {
        /// <summary>
        /// Only onClickOk sets this flag, so closing the window in any other way discards the
        /// designs in onClosed.
        /// </summary>
        private bool _dialogResultOk = false;

        public WindowSurfaceDesign()
        {
            InitializeComponent();

            Loaded += windowSurfaceDesign_Loaded;
            this.Closed += onClosed;
        }

        /// <summary>
        /// Both properties are evaluated on every access, so DataContext must already be a
        /// PlaneOfBestFitData whenever an event handler runs.
        /// </summary>
        private PlaneOfBestFitData _data => DataContext as PlaneOfBestFitData;
        private PlaneOfBestFitEditor _editor => _data.Editor as PlaneOfBestFitEditor;

        /// <summary>
        /// Set at construction rather than at Loaded, so the close telemetry measures time from
        /// when the window was created.
        /// </summary>
        private DateTime _opened = DateTime.UtcNow;

        private void windowSurfaceDesign_Loaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing means the Open telemetry is sent only once, even if Loaded is raised
            // again.
            this.Loaded -= windowSurfaceDesign_Loaded;
            
            CommonLib.Telemetry.TrackFeature("SurfaceDesign", "Open", "Window", "Window"); 
        }

        #region events

        private void onClickOk(object sender, RoutedEventArgs args)
        {
            // Set before Close, so onClosed already sees the OK result.
            _dialogResultOk = true;
            CommonLib.Telemetry.TrackFeature("SurfaceDesign", "Apply", "Window", "Window");
            Close();
        }

        private void onClickCancel(object sender, RoutedEventArgs args)
        {
            Close();
            // Sent after Close has run, so the Close telemetry from onClosed is recorded before
            // this Cancel entry.
            CommonLib.Telemetry.TrackFeature("SurfaceDesign", "Cancel", "Window", "Window");
        }

        private void onClosed(object sender, EventArgs args)
        {
            CommonLib.Telemetry.TrackFeature("SurfaceDesign", "Close", "Window", "Window", DateTime.UtcNow - _opened);
            // After OK, ResizeRect runs before CacheProperties.
            if (!_dialogResultOk)
                _editor.DeleteDesignedSurfaces();
            else
            {
                _editor.ResizeRect();
                _editor.CacheProperties();
            }

            // These cleanup steps run after both branches, so temporary editor state never
            // outlives the window.
            _editor.UnmarkDesignedSurfaces();
            _editor.DeleteCutFillSurface();
            _editor.DeleteWarningLayer();
        }

        private void onClearActiveDesign(object sender, RoutedEventArgs args)
        {
            _editor.DeleteCurrentDesignSurface();
        }

        private void onClearAllDesigns(object sender, RoutedEventArgs args)
        {
            _editor.DeleteDesignedSurfaces();
        }

        private void onSelectModeChecked(object sender, RoutedEventArgs args)
        {
            // A sender that matches no button leaves the mode unchanged, and the telemetry then
            // reports the current mode.
            if (sender == buttonSelectBoundary)
                _data.SelectionMode = SelectionMode.Boundary;
            else if (sender == buttonSelectRegion)
                _data.SelectionMode = SelectionMode.Region;
            else if (sender == buttonSelectRegionPart)
                _data.SelectionMode = SelectionMode.RegionPart;
            
            CommonLib.Telemetry.TrackFeature("SurfaceDesign", "Select", "SelectionMode", "Window", "Choice", _data.SelectionMode.ToString());
        }

        private void onTabSelectionChanged(object sender, SelectionChangedEventArgs args)
        {
            // The pattern match skips a null or non-TabItem selection; only the tab's Tag is
            // passed to the editor.
            if (tabcontrolFitInfo.SelectedItem is TabItem tab)
                _editor.OnTabSelectionChanged(tab.Tag);
        }

        #endregion
    }
}
