/*
 * Code-behind for the polygon controls window: it builds the XAML content and closes the window
 * from its click handler.
 */
using System.Windows;

namespace ControlOverlays
{
    /// <summary>
    /// Interaction logic for WindowPolygonControls.xaml
    /// </summary>
    public partial class WindowPolygonControls : Window
    {
        public WindowPolygonControls()
        {
            InitializeComponent();
        }

        private void onClickClose(object sender, RoutedEventArgs args)
        {
            Close();
        }
    }
}
