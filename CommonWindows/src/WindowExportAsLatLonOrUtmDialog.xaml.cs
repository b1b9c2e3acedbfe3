/*
 * Modal choice between exporting as UTM or geographic coordinates: each button sets DialogResult
 * to true and stores its choice in GeographicCoordinateType before closing.
 */
using System.Windows;
using CommonLib.HelperCode;

namespace CommonWindows
{
    /// <summary>
    /// Interaction logic for WindowExportAsLatLonOrUtmDialog.xaml
    /// </summary>
    public partial class WindowExportAsLatLonOrUtmDialog
    {
        public WindowExportAsLatLonOrUtmDialog()
        {
            InitializeComponent();
            // None remains the value when the window closes without either button, so callers can
            // tell that no choice was made.
            GeographicCoordinateType = CoordinateType.None;
        }

        private void buttonUtm_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            GeographicCoordinateType = CoordinateType.UTM;
            Close();
        }

        private void buttonGeographic_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            GeographicCoordinateType = CoordinateType.Geographic;
            Close();
        }

        public CoordinateType GeographicCoordinateType { get; set; }
    }
}
