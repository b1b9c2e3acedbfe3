/*
 * Parameter window of the drain tool. On load it restores cached parameters and starts a preview
 * update. Apply makes sure the paths are current, then hides itself and opens the layer creator
 * window, whose closing closes this one as well. Closing cancels any running calculation, and once
 * closed the map preview is cleared.
 */
using CommonLib.HelperCode;
using ControlOverlays.Models;
using ControlOverlays.SurfaceSweepTool;
using System;
using System.ComponentModel;
using System.Windows;

namespace ControlOverlays.AutodrainsTool
{
    /// <summary>
    /// Interaction logic for WindowAutodrains.xaml
    /// </summary>
    public partial class WindowAutodrains : Window
    {
        public WindowAutodrains()
        {
            InitializeComponent();
            Loaded += onLoaded;
            Closing += onClosing;
            Closed += onClosed;
        }

        private AutodrainsData _data => DataContext as AutodrainsData;
        private AutodrainsEditor _editor => _data.Editor as AutodrainsEditor;

        private WindowAutodrainToLayer _layerCreatorWindow;

        public WindowAutodrainToLayer LayerCreatorWindow
        {
            get
            {
                // Created once with this window as owner, so Back in the creator can show this
                // window again.
                if (_layerCreatorWindow == null)
                {
                    _layerCreatorWindow = new WindowAutodrainToLayer { DataContext = _data, Owner = this };
                    _layerCreatorWindow.Closed += layerCreatorWindow_Closed;
                }
                return _layerCreatorWindow;
            }
        }

        private void onLoaded(object sender, EventArgs args)
        {
            _editor.LoadCachedProperties();
            _editor.Update();
        }

        private void onClosing(object sender, CancelEventArgs args)
        {
            _data.BusyStatus.Cancel();

            // WPF closes owned windows along with their owner; detaching stops the creator's
            // Closed event from calling Close on this window again.
            if (_layerCreatorWindow != null)
                _layerCreatorWindow.Closed -= layerCreatorWindow_Closed;
        }

        private void onClosed(object sender, EventArgs args)
        {
            _editor.Clear();
        }

        private void buttonUpdate_Click(object sender, RoutedEventArgs e)
        {
            _editor.Update();
        }

        private async void buttonApply_Click(object sender, RoutedEventArgs e)
        {
            if (!_data.HasPaths)
                return;

            // When nothing changed, the existing paths are used without recalculating.
            var updateYielded = true;

            if (_data.IsDirty)
            {
                // Any running calculation is cancelled before a fresh one starts.
                _data.BusyStatus.Cancel();
                updateYielded = await _editor.UpdateAsync();
            }

            // False means the update was cancelled or the user declined to draw a large number of
            // drains.
            if (updateYielded)
            {
                _editor.CacheProperties();
                Hide();
                LayerCreatorWindow.Show();
            }
        }

        private void layerCreatorWindow_Closed(object sender, EventArgs e)
        {
            Close();
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
