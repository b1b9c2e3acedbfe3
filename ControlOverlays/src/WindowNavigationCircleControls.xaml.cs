/*
 * Code-behind for the circle control window; its only logic closes the window from its button.
 */
using System.Windows;

namespace ControlOverlays
{
    public partial class WindowCircleControls : Window
    {
        public WindowCircleControls()
        {
            InitializeComponent();
        }

        void onClickClose(object sender, RoutedEventArgs args)
        {
            Close();
        }
    }
}
