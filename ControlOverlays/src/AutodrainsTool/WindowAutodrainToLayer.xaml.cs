/*
 * Second step of the drain tool: turns the computed Paths into a result layer and closes. Guides
 * become a plain polyline overlay, and drains become a sweep surface overlay built over that
 * polyline and the visible elevations. Both save the tool's parameters first. Back hides this
 * window and shows its owner again. Closing this window makes the owning WindowAutodrains close as
 * well.
 */
using CommonLib.HelperCode;
using MapLib;
using ControlOverlays.HaulsTool;
using ControlOverlays.Models;
using ControlOverlays.SurfaceSweepTool;
using System.Windows;
using ControlLayerManagement.Models;

namespace ControlOverlays.AutodrainsTool
{
    /// <summary>
    /// Interaction logic for WindowAutodrainToLayer.xaml
    /// </summary>
    public partial class WindowAutodrainToLayer : Window
    {
        public WindowAutodrainToLayer()
        {
            InitializeComponent();
        }

        private AutodrainsData _data => DataContext as AutodrainsData;
        private AutodrainsEditor _editor => _data.Editor as AutodrainsEditor;

        private void buttonCreateGuides_Click(object sender, RoutedEventArgs e)
        {
            // Angle, distance and slope labels are turned off for the guide polylines.
            _data.ResultLayer = new PolylineOverlay(_data.Paths) { DisplayName = "Autodrains Guides", ShowAngles = false, ShowDistances = false, ShowSlopes = false};
            _editor.CacheProperties();
            Close();
        }

        private void buttonCreateDrains_Click(object sender, RoutedEventArgs e)
        {
            var polyOverlay = new PolylineOverlay(_data.Paths) { DisplayName = "Autodrains" };
            _data.ResultLayer = new SweepSurfaceOverlay(_data.BusyStatus, polyOverlay, false) { DisplayName = "Autodrains", ShowAngles = false, ShowDistances = false, ShowSlopes = false, SelectedSurfaceRaster = _data.ElevationLayers.GetVisibleElevations(false) };
            _editor.CacheProperties();
            Close();
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void buttonBack_Click(object sender, RoutedEventArgs e)
        {
            Hide();
            // The window is only hidden, so its owner can show it again later.
            Owner.Show();
        }
    }
}
