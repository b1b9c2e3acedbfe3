/*
 * Drives the contour-bank control window: it takes its ContourBankData from DataContext and
 * reaches the editor through that data. The editor is told when the window loads and closes.
 * Buttons open the hydraulic settings, water plot and dirt balance windows on the same data, and
 * ask the editor to apply the design asynchronously.
 */
using ControlOverlays.Subcontrols;
using System.ComponentModel;
using System.Windows;

namespace ControlOverlays
{
    /// <summary>
    /// Interaction logic for WindowContourBanks.xaml
    /// </summary>
    public partial class WindowContourBanks : Window
    {
        public WindowContourBanks()
        {
            InitializeComponent();
            // The editor is looked up when the event fires, so a DataContext set after
            // construction still gets the call.
            Loaded += (s, e) => _editor?.OnControlWindowLoaded();
            Closing += onClosing;
        }

        private ContourBankData _data => DataContext as ContourBankData;

        private ContourBankEditor _editor => _data?.Editor as ContourBankEditor;

        private void onClosing(object sender, CancelEventArgs e)
        {
            _editor?.OnControlWindowClosing();
        }

        private void buttonHydraulics_Click(object sender, RoutedEventArgs e)
        {
            var window = new WindowHydraulicSettings(this, _data);
            // Only a confirmed dialog with a chosen value changes HydraulicsEnabled; a cancelled
            // dialog or a null choice leaves it as it was.
            if (window.ShowDialog() == true && window.EnableDisableChoice is bool enabled)
            {
                _data.HydraulicsEnabled = enabled;
            }
        }

        private void buttonWaterPlots_Click(object sender, RoutedEventArgs e)
        {
            new windowPoppedOutWaterPlots { DataContext = _data, Owner = this }.Show();
        }

        private void buttonDirtBalance_Click(object sender, RoutedEventArgs e)
        {
            new windowPoppedOutDirtBalance { DataContext = _data, Owner = this }.Show();
        }

        private async void buttonApply_Click(object sender, RoutedEventArgs e)
        {
            await _editor.ApplyContourDesignAsync(true);
        }

        private void buttonClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
