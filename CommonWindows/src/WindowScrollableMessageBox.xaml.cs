/*
 * Modal message box with a scrollable text area, opened through the static Show method, which
 * fills in the prompt, title and text, blocks in ShowDialog and reports only whether OK was
 * pressed.
 */
using System.Windows;

namespace CommonWindows
{
    /// <summary>
    /// Interaction logic for WindowScrollableMessageBox.xaml
    /// </summary>
    public partial class WindowScrollableMessageBox : Window
    {
        WindowScrollableMessageBox()
        {
            InitializeComponent();
            Loaded += windowScrollableMessageBox_Loaded;
        }

        #region Event Handlers
        private void windowScrollableMessageBox_Loaded(object sender, RoutedEventArgs e)
        {
            DataContext = this;
        }
        #endregion

        #region Display Modes

        public static ScrollableMessageBoxResult Show(string prompt, string title, string messageText)
        {
            var window = new WindowScrollableMessageBox
                             {
                                 LabelPrompt = {Content = prompt},
                                 Title = title,
                                 textBoxMessage = {Text = messageText}
                             };
            bool? result = window.ShowDialog();
            // Cancel, or closing by the frame, leaves DialogResult unset, so ShowDialog does not
            // return true and OK is false.
            return new ScrollableMessageBoxResult { OK = (result == true) };
        }
        #endregion

        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Hide();
            Close();
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            Hide();
            Close();
        }
    }

    /// <summary>
    /// Carries only whether OK was pressed; the message text is not returned.
    /// </summary>
    public class ScrollableMessageBoxResult
    {
        public bool OK;
    }
}
