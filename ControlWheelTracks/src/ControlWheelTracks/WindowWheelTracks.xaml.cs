/*
 * Hosts a wheel-tracks editor taken from the window's data context and steers it through the
 * window's life: loading and applying call Update, every close path calls OnClosing, and Clear
 * runs once the window has closed. The OK path also turns the editor's result raster, when there
 * is one, into a design elevation layer on the editor's map control before closing.
 */
using System;
using System.Windows;

using ControlLayerManagement.Commands;
using ControlLayerManagement.Models;
using MapLib;

namespace ControlWheelTracks
{
    public partial class WindowWheelTracks : Window
    {
        public WindowWheelTracks()
        {
            InitializeComponent();

            Loaded += onLoaded;
            Closing += onClosing;
            Closed += onClosed;
        }

        /// <summary>
        /// Both properties cast again on each access. If the data context or its Editor is of
        /// another type, the cast yields null and the handler calls fail.
        /// </summary>
        WheelTracksData _data => DataContext as WheelTracksData;

        WheelTracksEditor _editor => _data.Editor as WheelTracksEditor;

        void onClosing(object sender, System.ComponentModel.CancelEventArgs args)
        {
            _editor.OnClosing();
        }

        void onLoaded(object sender, EventArgs args)
        {
            _editor.Update();
        }

        void onApply(object sender, RoutedEventArgs args)
        {
            _editor.Update();
        }

        void onOk(object sender, RoutedEventArgs args)
        {
            _editor.OnClosing();

            RasterStore store = _data.ResultRasterStore;

            // With no result raster, OK just closes without adding a layer.
            if(null != store)
            {
                ElevationLayerVariables variables = new ElevationLayerVariables { DataUnits = "METERS" };

                variables.GridLayer = new SerializableGridLayer
                {
                    Grid = store.GetGrid(),
                    UtmNS = store.UTMNS,
                    UtmZone = store.UTMZone,
                    Origin = new Point(store.Envelope.X, store.Envelope.Y),
                    PixelSize = store.CellWidth,
                    NullValue = store.NullValue
                };

                variables.DisplayName = "Wheel Tracks";
                variables.SurfaceType = SurfaceType.DesignSurface;

                var e = Tuple.Create<ElevationLayerVariables, ElevationLayerVariables, int, bool, SerializableGridLayer>
                    (variables, null, 0, true, null);

                LayerAddDesignElevation.Execute(e, _editor.MapControl);
            }

            // Close raises Closing, so OnClosing runs again through onClosing.
            Close();
        }

        void onClose(object sender, RoutedEventArgs args)
        {
            _editor.OnClosing();

            Close();
        }

        void onClosed(object sender, EventArgs args)
        {
            _editor.Clear();
        }
    }
}
