/*
 * Code-behind for the strip controls window: it builds the XAML content and closes the window from
 * its click handler.
 */
using System.Windows;

namespace ControlOverlays
{
    /// <summary>
    /// Interaction logic for WindowStripControls.xaml
    /// </summary>
    public partial class WindowStripControls : Window
    {
        public WindowStripControls()
        {
            InitializeComponent();
        }

        private void onClickClose(object sender, RoutedEventArgs args)
        {
            Close();
        }
    }
}
