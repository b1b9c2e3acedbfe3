/*
 * First step of creating a dam: the user picks a full-cut or borrow-pit dam for the `DamOverlay`
 * in the `DataContext`. Picking either type, or binding an overlay that has already been applied,
 * opens a `WindowDamControls` on the same overlay. This window then hides and shrinks itself
 * rather than closing, and closing the controls window closes it. On close, unless the controls
 * window reported OK, temporary elevation layers and matching temporary dam overlays are removed.
 */
using CommonLib;
using ControlOverlays.Models;
using ControlLayerManagement.Commands;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Window = System.Windows.Window;

namespace ControlOverlays
{
    /// <summary>
    /// Interaction logic for WindowDamTypeSelector.xaml
    /// </summary>
    public partial class WindowDamTypeSelector : Window
    {
        /// <summary>
        /// Created on the first call to `showDamControls` and reused after that.
        /// </summary>
        WindowDamControls _damControls;
        public WindowDamTypeSelector()
        {
            InitializeComponent();
            DataContextChanged += windowDamTypeSelector_DataContextChanged;
            Closed += windowDamTypeSelector_Closed;
            KeyUp += keyUp;
        }

        private void keyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }

        private void windowDamTypeSelector_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // An overlay that has already been applied skips type selection and goes straight to
            // the controls.
            if (_data.HasBeenApplied)
            {
                showDamControls();
            }
        }

        private void windowDamTypeSelector_Closed(object sender, EventArgs args)
        {
            // Cleanup runs when no controls window was ever opened, or when it closed without an
            // OK result.
            if (_damControls == null || !_damControls.DialogResultOk)
            {
                if (_data.ElevationLayers != null)
                {
                    // Delete dam layer
                    if (_data.Editor is DamOverlayEditor ctrl)
                    {
                        // All temporary elevation layers are removed in one call through the map
                        // control.
                        LayersDelete.Execute(Tuple.Create(_data.ElevationLayers, _data.ElevationLayers.Where(s => s.IsTemporaryLayer).ToList()), ctrl.MapControl);
                    }
                }
                if (_data.OverlayLayers != null)
                {
                    // Delete temporary dam overlays with the same vertices
                    foreach (var overlay in _data.OverlayLayers.Where(l => l.IsActive && l.IsTemporaryLayer && l is DamOverlay).ToList())
                    {
                        if (_data.Vertices.SequenceEqual(((DamOverlay)overlay).Vertices))
                        {
                            _data.OverlayLayers.Remove(overlay);
                        }
                    }
                }
            }
        }

        private DamOverlay _data => DataContext as DamOverlay;

        private void buttonCreateFullCutDams_Click(object sender, RoutedEventArgs e)
        {
            // `AutoUpdateChanges` is switched off while the type settings and controls window are
            // set up, and set back to true afterwards.
            _data.AutoUpdateChanges = false;
            _data.IsBorrowPitDam = false;
            // Only the full-cut path selects the compaction ratio; the borrow-pit path leaves it
            // as it was.
            _data.Balance.IsCompactionRatioSelected = true;
            showDamControls();
            _data.AutoUpdateChanges = true;
        }

        private void buttonCreateBorrowPutDams_Clicked(object sender, RoutedEventArgs e)
        {
            _data.AutoUpdateChanges = false;
            _data.IsBorrowPitDam = true;
            showDamControls();
            _data.AutoUpdateChanges = true;
        }

        private void showDamControls()
        {
            if (_damControls == null)
            {
                _damControls = new WindowDamControls()
                {
                    Owner = Owner,
                    WindowStartupLocation = WindowStartupLocation,
                    Top = Top,
                    Left = Left,
                    DataContext = _data,
                };
                // Closing the controls also closes this selector, which runs the cleanup in the
                // `Closed` handler.
                _damControls.Closed += (s, e) => Close();
            }

            // The depth offset is shown only for full-cut dams.
            _data.Balance.ShowDepthOffset = !_data.IsBorrowPitDam;
            _damControls.Show();

            // Closing here would run the cleanup while the controls are still open, so the window
            // is hidden, removed from the taskbar and given zero size instead.
            Visibility = Visibility.Hidden;
            ShowInTaskbar = false;
            Height = 0;
            Width = 0;
        }

        /// <summary>
        /// Returns true if there is no control or if the control is closed
        /// </summary>
        public bool TryCloseControl()
        {
            // Return true if parent should close
            if (_damControls != null && _damControls.IsClosing == false)
            {
                // A WPF close can be cancelled, so visibility is checked afterwards to see whether
                // the window really closed.
                _damControls.Close();
                if (!_damControls.IsVisible)
                {
                    // The overlay is detached only once the controls window has actually closed.
                    _damControls.DataContext = null;
                }
                return !_damControls.IsVisible;
            }
            // With no controls window, or one that is already closing, the caller may close.
            return true;
        }
    }
}
