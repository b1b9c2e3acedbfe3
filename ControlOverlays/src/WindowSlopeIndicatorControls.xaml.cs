/*
 * Code-behind for the slope indicator controls window: it builds the XAML content and closes the
 * window from its click handler.
 */
using System.Windows;

namespace ControlOverlays
{
    /// <summary>
    /// Interaction logic for WindowSlopeIndicatorControls.xaml
    /// </summary>
    public partial class WindowSlopeIndicatorControls : Window
    {
        public WindowSlopeIndicatorControls()
        {
            InitializeComponent();
        }

        private void onClickClose(object sender, RoutedEventArgs args)
        {
            Close();
        }
    }
}
