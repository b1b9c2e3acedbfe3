/*
 * Hosts the marker settings window, whose DataContext is the PolylineToMarkersData and whose
 * actions go to that layer's editor. Loading and Apply run a calculation. OK keeps the temporary
 * overlays and Cancel removes them. Closing stops any pending result and deletes the drawing
 * layer.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using ControlLayerManagement.Models;
using GradeDesignProjectVariables;

namespace ControlPolylineToMarkers
{
    /// <summary>
    /// Interaction logic for WindowPolylineToMarkersData.xaml
    /// </summary>
    public partial class WindowPolylineToMarkers : Window
    {
        public WindowPolylineToMarkers()
        {
            InitializeComponent();

            Loaded += onLoaded;
            Closing += onClosing;
            Closed += onClosed;
        }

        private PolylineToMarkersData _data => DataContext as PolylineToMarkersData;
        /// <summary>
        /// Both properties are re-read on every use, so DataContext must be set before any handler
        /// runs.
        /// </summary>
        private PolylineToMarkersEditor _editor => _data.Editor as PolylineToMarkersEditor;

        private void onClosing(object sender, CancelEventArgs args)
        {
            _editor.OnClosing();
        }

        private void onLoaded(object sender, EventArgs args)
        {
            _editor.Update();
        }

        private void onApply(Object sender, RoutedEventArgs args)
        {
            _editor.Update();
        }

        private void onOk(Object sender, RoutedEventArgs args)
        {
            // OnClosing runs first so a run still finishing cannot add a new temporary overlay
            // after the others are made permanent. Every temporary overlay in the project is kept,
            // not only this tool's.
            _editor.OnClosing();

            foreach (var layer in _data.ProjVars.OverlayLayers)
            {
                if (layer.IsTemporaryLayer)
                {
                    layer.IsTemporaryLayer = false;
                }
            }

            Close();
        }
        private void onCancel(Object sender, RoutedEventArgs args)
        {
            // Copied into a list first, because removing from OverlayLayers while enumerating it
            // directly would invalidate the enumeration.
            var tempLayers = _data.ProjVars.OverlayLayers.Where((l) => (l.IsTemporaryLayer)).ToList();
            foreach (var layer in tempLayers)
            {
                if (layer.IsTemporaryLayer)
                {
                    _data.ProjVars.OverlayLayers.Remove(layer);
                }
            }

            _editor.OnClosing();

            Close();
        }

        private void onClosed(object sender, EventArgs args)
        {
            _editor.Clear();
        }

    }
}
