namespace ControlPlaneOfBestFit {
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// This class initiates a WindowHelpWithSlopeChange
    /// </summary>
    public partial class WindowHelpWithSlopeChange : Window {

        /// <summary>
        /// This method initialises a WindowHelpWithSlopeChange
        /// </summary>
        public WindowHelpWithSlopeChange() {
            this.InitializeComponent();
        }

        /// <summary>
        /// OK returns true to ShowDialog; Cancel closes via IsCancel and leaves the result false.
        /// </summary>
        private void buttonOK_Click( object sender, RoutedEventArgs e ) {
            this.DialogResult = true;
            Close();
        }
    }
}
