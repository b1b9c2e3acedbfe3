/*
 * Code-behind for the polyline controls window: it builds the XAML content and closes the window
 * from its click handler.
 */
using System.Windows;

namespace ControlOverlays
{
    /// <summary>
    /// Interaction logic for WindowPolylineControls.xaml
    /// </summary>
    public partial class WindowPolylineControls : Window
    {
        public WindowPolylineControls()
        {
            InitializeComponent();
        }

        private void onClickClose(object sender, RoutedEventArgs args)
        {
            Close();
        }
    }
}
