/*
 * Modal dialog that asks whether coordinates are UTM, geographic or none, and leaves the choice in
 * GeographicCoordinateType for the caller to read.
 */
using CommonLib.HelperCode;
using System.Windows;
using System.Windows.Input;

namespace CommonWindows
{
    /// <summary>
    /// Interaction logic for WindowUtmOrLlDialog.xaml
    /// </summary>
    public partial class WindowUtmOrLlDialog : Window
    {
        public WindowUtmOrLlDialog()
        {
            InitializeComponent();

            // Copied once from the global setting, so later changes to that setting are not seen
            // by this dialog.
            DisallowSave = GlobalProperties.DisallowSave;

            // Stays null when the dialog is closed with Escape or the close box, which lets the
            // caller tell "no choice" apart from the None choice.
            GeographicCoordinateType = null;

            DataContext = this;

            KeyUp += new KeyEventHandler(keyUp);
        }

        private void keyUp(object sender, KeyEventArgs e)
        {
            // Escape closes the window without setting DialogResult, so ShowDialog returns false.
            if (e.Key == Key.Escape)
                this.Close();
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

        private void buttonNon_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            GeographicCoordinateType = CoordinateType.None;
        }

        public CoordinateType? GeographicCoordinateType { get; set; }
        public bool DisallowSave { get; set; }
    }
}
