/*
 * Dialog bound to a RegionBlendingData that drives its editor. Apply keeps the preview surfaces,
 * while Close and Cancel delete them. Closing always cancels any running blend, and asks whether
 * to keep previews only if some are still tracked.
 */
using CommonLib.HelperCode;
using MapLib;
using Mapper.HelperCode;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

#nullable enable

namespace ControlRegionBlending
{
    public partial class WindowRegionBlendingControls : Window
    {
        public WindowRegionBlendingControls()
        {
            InitializeComponent();
            Loaded += onLoaded;
            Closing += onClosing;
            Closed += onClosed;
        }

        /// <summary>
        /// Both accessors assume DataContext is a RegionBlendingData whose Editor is a
        /// RegionBlendingEditor before any handler runs.
        /// </summary>
        RegionBlendingData? _data => DataContext as RegionBlendingData;
        RegionBlendingEditor? _editor => _data!.Editor as RegionBlendingEditor;

        private void onClickApply(object sender, RoutedEventArgs args)
        {
            _editor!.PersistChanges();
            Close();
        }

        private void onClickClose(object sender, RoutedEventArgs args)
        {
            _editor!.DeletePreviewLayers(); // remove temporary result
            Close();
        }

        private void onClickCancel(object sender, RoutedEventArgs args)
        {
            _editor!.DeletePreviewLayers(); // remove temporary result
            Close();
        }

        private void onLoaded(object sender, RoutedEventArgs e)
        {
            _editor!.OnLoaded();
        }

        /// <summary>
        /// After Apply, Close or Cancel the editor's list is already empty, so HasChanges is false
        /// and no prompt appears; the prompt appears only when the window is closed some other way.
        /// </summary>
        private void onClosing(object? sender, CancelEventArgs args)
        {
            // A run cancelled here produces no grid, so its continuation shows no preview after
            // the window is gone.
            _editor!.Layer.BusyStatus.Cancel();
            _editor!.Layer.BusyStatus.FinishAndResetCancelled();
            if (_editor!.HasChanges)
            {
                if (MessageBox.Show(Owner, "You made changes, would you like to keep them?", "Save changes", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    _editor.PersistChanges();
                }
                else
                {
                    _editor.DeletePreviewLayers();
                }
            }
        }

        private void onClosed(object? sender, EventArgs args)
        {
            _editor!.Clear();
        }

        private void buttonCancelRun_Click(object sender, RoutedEventArgs e)
        {
            // Stops the current run, which then ends without a preview and leaves CanApply
            // unchanged.
            _editor!.Layer.BusyStatus.Cancel();
        }
    }
}
