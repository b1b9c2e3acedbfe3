/*
 * Code-behind for the line controls window: it builds the XAML content and closes the window from
 * its click handler.
 */
using System.Windows;

namespace ControlOverlays
{
    /// <summary>
    /// Interaction logic for WindowLineControls.xaml
    /// </summary>
    public partial class WindowLineControls : Window
    {
        public WindowLineControls()
        {
            InitializeComponent();
        }

        private void onClickClose(object sender, RoutedEventArgs args)
        {
            Close();
        }
    }
}
