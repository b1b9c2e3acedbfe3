/*
 * Window whose code only loads its XAML-defined content and closes itself when its close button
 * handler runs; no other state or logic is kept here.
 */
using System.Windows;
using System.Windows.Controls;
using ControlLayerManagement.Models;
using ControlLayerManagement.Commands;

namespace ControlOverlays
{
    /// <summary>
    /// Interaction logic for WindowSlopesGridControls.xaml
    /// </summary>
    public partial class WindowSlopesGridControls : Window
    {
        public WindowSlopesGridControls()
        {
            InitializeComponent();
        }

        private void onClickClose(object sender, RoutedEventArgs args)
        {
            Close();
        }
    }
}
