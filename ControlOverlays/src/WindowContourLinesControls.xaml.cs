/*
 * Code-behind for a contour-lines control window whose DataContext is a ContourLinesOverlay;
 * closing the window, through its button or any other way, calls OnClosing on the overlay's
 * editor.
 */
using ControlOverlays.Models;
using System.ComponentModel;
using System.Windows;

namespace ControlOverlays
{
    public partial class WindowContourLinesControls : Window
    {
        public WindowContourLinesControls()
        {
            InitializeComponent();
            Closing += onClosing;
        }

        /// <summary>
        /// Both accessors re-read DataContext on each use, so they follow any later DataContext
        /// change.
        /// </summary>
        ContourLinesOverlay _data => DataContext as ContourLinesOverlay;
        ContourLinesOverlayEditor _editor => _data.Editor as ContourLinesOverlayEditor;

        void onClickClose(object sender, RoutedEventArgs args)
        {
            Close();
        }

        void onClosing(object sender, CancelEventArgs args)
        {
            _editor.OnClosing();
        }
    }
}
