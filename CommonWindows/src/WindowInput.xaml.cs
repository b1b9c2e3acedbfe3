/*
 * Modal single-line text prompt opened through the static Show method, which sets the prompt,
 * default text and visible buttons, blocks in ShowDialog and returns an InputBoxResult with OK
 * and, only on OK, the typed text. The OK handler checks the text against an optional regular
 * expression before closing. A Closing handler added in Show can veto a close depending on the
 * button set. A callback passed to Show is invoked from SourceUpdated as the bound text changes.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using CommonLib.HelperCode;

namespace CommonWindows
{
    /// <summary>
    /// Interaction logic for WindowInput.xaml
    /// </summary>
    public partial class WindowInput
    {
        public string Error
        {
            get { return (string)GetValue(ErrorProperty); }
            set { SetValue(ErrorProperty, value); }
        }

        public static readonly DependencyProperty ErrorProperty =
            DependencyProperty.Register("Error", typeof(string), typeof(WindowInput), new UIPropertyMetadata(null));

        /// <summary>
        /// Static, so it holds the callback from the most recent Show call and is used by whichever
        /// window raises SourceUpdated.
        /// </summary>
        private static System.Action<WindowInput, string> _onUpdate;
       
        /// <summary>
        /// Null until OK or Cancel is clicked; the Closing handler in Show reads it to decide
        /// whether to veto the close.
        /// </summary>
        private MessageBoxResult? _closeMode;

        WindowInput()
        {
            InitializeComponent();
            Loaded += windowInputBox_Loaded;
        }

        #region Event Handlers
        private void windowInputBox_Loaded(object sender, RoutedEventArgs e)
        {
            TextBoxInput.Focus();
            DataContext = this;
        }

        public string InputValidator { get; set; }
        #endregion

        #region Display Modes

        public static InputBoxResult Show(string prompt, string title, string defaultText, MessageBoxButton buttons = MessageBoxButton.OKCancel, System.Action<WindowInput, string> onUpdate = null, string validationRegex = "")
        {
            var window = new WindowInput
                             {
                                 Title = title,
                                 InputValidator = validationRegex
                             };
            _onUpdate = onUpdate;
            window.TextBoxInput.Text = defaultText;
            window.LabelPrompt.Content = prompt;
            // Both buttons start hidden and the frame is removed; the switch then shows what the
            // button set needs, so with OK alone the window has no title bar.
            window.OkButton.Visibility = window.CancelButton.Visibility = Visibility.Hidden;
            window.WindowStyle = WindowStyle.None;
            switch (buttons)
            {
                case MessageBoxButton.YesNoCancel:
                case MessageBoxButton.YesNo:
                    throw new System.NotSupportedException();
                case MessageBoxButton.OK:
                    window.OkButton.Visibility = Visibility.Visible;
                    break;
                case MessageBoxButton.OKCancel:
                    window.OkButton.Visibility = window.CancelButton.Visibility = Visibility.Visible;
                    window.WindowStyle = WindowStyle.SingleBorderWindow;
                    break;
            }
            window.Closing += (sender, e) =>
            {
                var win = sender as WindowInput;
                // A null mode compares unequal to both values, so a close before any button press
                // is never vetoed here; a Cancel mode blocks the close only when the buttons are
                // OK alone.
                if (win._closeMode == MessageBoxResult.Cancel || win._closeMode == MessageBoxResult.None)
                {
                    if (buttons != MessageBoxButton.OKCancel && buttons != MessageBoxButton.YesNoCancel)
                    {
                        e.Cancel = true;
                    }
                }
            };
            // ShowDialog returns true only after buttonOk_Click set DialogResult, so any other
            // close yields OK false and Text left null.
            var result = new InputBoxResult {OK = window.ShowDialog() == true};
            if (result.OK)
                result.Text = window.TextBoxInput.Text.ToString();
            return result;
        }
        #endregion

        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            // An empty or whitespace pattern turns validation off; otherwise Regex.IsMatch needs a
            // match anywhere in the text, so a pattern without ^ and $ accepts input that merely
            // contains a match.
            if (!string.IsNullOrWhiteSpace(InputValidator) && !Regex.IsMatch(TextBoxInput.Text, InputValidator))
            {
                MessageBoxHelper.Show("The input text contains characters that are not allowed!");
                return;
            }
            _closeMode = MessageBoxResult.OK;
            DialogResult = true;
            Hide();
            Close();
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            _closeMode = MessageBoxResult.Cancel;
            Hide();
            Close();
        }

        private void textBoxInput_SourceUpdated(object sender, DataTransferEventArgs e)
        {
            // This event is fired when the user types something into the input box, so invoke callback 
            if(_onUpdate!=null)
                _onUpdate(this, TextBoxInput.Text);
        }
    }

    public class InputBoxResult
    {
        public bool OK;
        public string Text;
    }
}
