/*
 * The dialog for one expand or contract operation, bound to the shared data object and driving its
 * editor. On load, cached settings are restored; Apply asks the editor to recompute the preview.
 * Close first closes the window, which cancels the job and deletes the preview. It then turns the
 * stored result raster, if any, into a new elevation layer named after the source. Cached settings
 * are saved only after such a layer has been added.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using ControlLayerManagement.Commands;
using CommonLib.HelperCode;
using MapLib;
using ControlLayerManagement.Models;
using CommonLib;

namespace ControlExpandLayers
{
    /// <summary>
    /// Interaction logic for WindowExpandLayerControls.xaml
    /// </summary>
    public partial class WindowExpandLayerControls : Window
    {
        #region Constructor

        public WindowExpandLayerControls()
        {
            InitializeComponent();

            Loaded += onLoaded;
            Closing += onClosing;
            Closed += onClosed;
        }

        ExpandLayerData _data => DataContext as ExpandLayerData;
        ExpandLayerEditor _editor => _data.Editor as ExpandLayerEditor;
        #endregion

        #region Apply

        private void onClickApply(object sender, RoutedEventArgs args)
        {
            _editor.Calculate();
        }

        private void onClickClose(object sender, RoutedEventArgs args)
        {
            // Closing runs onClosing and onClosed, which cancel the job and remove the temporary
            // layer; the finished raster is still held in the data object.
            Close();

            // now actually add the expanded surface
            var raster = _data.ResultRasterStore;
            // With no computed result nothing is added and the cached settings are not saved.
            if (raster == null) return;

            var sourceLayer = _data.SurfaceLayer;
            var expandedLayer = new ElevationLayerVariables() 
            { 
                DataUnits = "METERS" 
            };

            const string EXPANDED_SUFFIX = " (expanded)";
            const string CONTRACTED_SUFFIX = " (contracted)";

            // Takes the grid, cell size, origin and null value from the result, and the UTM zone
            // from the source layer.
            expandedLayer.GridLayer = new SerializableGridLayer()
            {
                Grid = raster.Grid,
                UtmNS = sourceLayer.GridLayer.UtmNS,
                UtmZone = sourceLayer.GridLayer.UtmZone,
                PixelSize = raster.CellWidth,
                Origin = new System.Windows.Point(raster.Envelope.X, raster.Envelope.Y),
                NullValue = raster.NullValue,
            };
            // Strips any earlier suffix before adding the new one, so expanding "Ground
            // (contracted)" gives "Ground (expanded)". A distance of 0 counts as expanded.
            expandedLayer.DisplayName = sourceLayer.DisplayName.Replace(EXPANDED_SUFFIX, "")
                                                                .Replace(CONTRACTED_SUFFIX, "") + 
                                                                (_data.ExpandBy >= 0 ? EXPANDED_SUFFIX : CONTRACTED_SUFFIX);
            expandedLayer.SurfaceType = sourceLayer.SurfaceType;

            if (_data.OutputNewSurface)
            {
                var input = new Tuple<ElevationLayerVariables, ElevationLayerVariables, int, bool, SerializableGridLayer>(expandedLayer, null, 0, true, null);
                LayerAddDesignElevation.Execute(input, _editor.MapControl);
            }
            else
            {
                // The only difference from the other branch is that the source layer is passed as
                // the second item of the input.
                var input = new Tuple<ElevationLayerVariables, ElevationLayerVariables, int, bool, SerializableGridLayer>(expandedLayer, sourceLayer, 0, true, null);
                LayerAddDesignElevation.Execute(input, _editor.MapControl);
            }

            // save the cachables
            CacheUtil.SaveCachableValues(_data);
        }
        #endregion

        #region Cancel

        private void onClickCancel(object sender, RoutedEventArgs args)
        {
            Close();
        }

        #endregion

        #region OnLoad

        private void onLoaded(object sender, RoutedEventArgs e)
        {
            // pouplate from cache
            CacheUtil.PopulateFromCache(_data);
        }
        #endregion

        #region Cleanup

        private void onClosing(object sender, CancelEventArgs args)
        {
            _editor.OnClosing();
        }
        private void onClosed(object sender, EventArgs args)
        {
            _editor.Clear();
            _data.BusyStatus.ShowBusyIndicator = false;
        }
        /// <summary>
        /// Moves focus to the spinner when it becomes enabled because the trend option was just
        /// chosen with the keyboard focus on it.
        /// </summary>
        private void spinnerTrendInputRange_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // focus on this item if it's being enabled
            if (spinnerTrendInputRange.IsEnabled && radioExpansionTrend.IsFocused && radioExpansionTrend.IsChecked == true)
                spinnerTrendInputRange.Focus();
        }
        #endregion
    }
}
