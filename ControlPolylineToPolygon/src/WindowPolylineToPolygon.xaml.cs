/*
 * Code-behind for the polygon dialog. Its DataContext is the PolylineToPolygonData, and it reaches
 * the editor through that layer's Editor. Loading and Apply run Update. OK stops the editor,
 * activates the result and inserts it first in the project's overlay layers. Close only stops the
 * editor. After the window closes, the temporary drawing layer is removed.
 */
using ControlOverlays;
using System.Windows;

namespace ControlPolylineToPolygon
    {
    /// <summary>
    /// Interaction logic for WindowPolylineToPolygon.xaml
    /// </summary>
    public partial class WindowPolylineToPolygon : Window
        {
        public WindowPolylineToPolygon()
            {
            InitializeComponent();
            Loaded += onLoaded;
            Closing += onClosing;
            Closed += onClosed;
            }

        private PolylineToPolygonData? _data => DataContext as PolylineToPolygonData;
        /// <summary>
        /// Relies on DataContext already being set, which CreateControlWindow does.
        /// </summary>
        private PolylineToPolygonEditor? _editor => _data!.Editor as PolylineToPolygonEditor;

        private void onClosing(object sender, System.ComponentModel.CancelEventArgs args)
            {
            // This also runs when onOk and onClose call Close, so OnClosing is called again there.
            _editor!.OnClosing();
            }
        
        private void onLoaded(object sender, System.EventArgs args)
            {
            _editor!.Update();
            }

        private void onApply(object sender, System.Windows.RoutedEventArgs args)
            {
            _editor!.Update();
            }

        private void onOk(object sender, RoutedEventArgs args)
            {
            // Stopping first makes any pending completion return early, so the result read next is
            // the last finished one.
            _editor!.OnClosing();
            var result = _data!.ResultPolygonOverlay;
            if (result != null)
                {
                result.IsActive = true;
                // Index 0 places the new overlay at the front of the project's overlay list.
                _data!.ProjVars!.OverlayLayers.Insert(0, result);
                }
            Close();
            }

        private void onClose(object sender, RoutedEventArgs args)
            {
            _editor!.OnClosing();
            Close();
            }
        
        private void onClosed(object? sender, System.EventArgs args)
            {
            // Deletes the temporary drawing layer once the window is gone, whether OK or Close was
            // used.
            _editor!.Clear();
            }
        }
    }
