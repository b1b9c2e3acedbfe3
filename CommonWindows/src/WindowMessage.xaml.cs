/*
 * Modal error window that shows an error text and a title through dependency properties bound to
 * the window itself once it has loaded. Creating the window records a telemetry trace that carries
 * the error text. Its buttons copy the error text to the clipboard, close the window, or build a
 * mail message for an error report. Any failure while building or handing over the report is shown
 * in a message box and not passed on.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using CommonLib;
using CommonLib.HelperCode;
using NGettext.Wpf;

namespace CommonWindows
{
    /// <summary>
    /// Interaction logic for WindowMessage.xaml
    /// </summary>
    public partial class WindowMessage : Window
    {
        public static readonly DependencyProperty ErrorTextProperty =
            DependencyProperty.Register("ErrorText", typeof(string), typeof(WindowMessage), new UIPropertyMetadata(string.Empty));

        public static readonly DependencyProperty TitleTextProperty =
            DependencyProperty.Register("TitleText", typeof(string), typeof(WindowMessage), new UIPropertyMetadata(string.Empty));

        public WindowMessage(string errorText, string titleText)
        {
            InitializeComponent();
            ErrorText = errorText;
            TitleText = titleText;
            Loaded += windowMessage_Loaded;
            // Runs at construction, so the trace is sent even if the window is never shown;
            // ErrorText here already holds the constructor argument.
            Telemetry.TrackTrace("Bozo error", Microsoft.ApplicationInsights.DataContracts.SeverityLevel.Information, 
                new Dictionary<string, string> {{"ErrorText", ErrorText}});
        }

        #region Event Handlers
        /// <summary>
        /// DataContext is set on Loaded, so bindings to ErrorText and TitleText resolve once the
        /// window is shown.
        /// </summary>
        private void windowMessage_Loaded(object sender, RoutedEventArgs e)
        {
            DataContext = this;
        }
        #endregion

        #region Dependency Properties

        public string ErrorText
        {
            get { return (string)GetValue(ErrorTextProperty); }
            set { SetValue(ErrorTextProperty, value); }
        }

        public string TitleText
        {
            get { return (string)GetValue(TitleTextProperty); }
            set { SetValue(TitleTextProperty, value); }
        } 
        #endregion

        private void buttonCopy_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetDataObject(ErrorText);
        }

        private void buttonProceed_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void buttonReport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The body is a fill-in template: three translated questions with blank answer
                // lines and a translated note, then OS and runtime details and the raw error text,
                // so the report carries them without the user copying anything.
                var Body = new StringBuilder();
                Body.AppendLine(Translation._("For best results you should answer the 3 following questions:"));
                Body.AppendLine(Translation._("Q1: In plain terms, what happened?"));
                Body.AppendLine(Translation._("Answer:"));
                Body.AppendLine("");

                Body.AppendLine(Translation._("Q2: Is this a 'one off' problem or can you make it happen at will?"));
                Body.AppendLine(Translation._("Answer:"));
                Body.AppendLine("");

                Body.AppendLine(Translation._("Q3: What are the *exact* steps needed to reproduce this error?"));
                Body.AppendLine(Translation._("Answer:"));
                Body.AppendLine("");

                Body.AppendLine("--------");
                Body.AppendLine(Translation._("(Always remember. Programmers are bozos. For best results explain the issue like you would to a two year old)"));
                Body.AppendLine("--------");
                // Environment.OSVersion supplies the platform, service pack and version;
                // OsProfile.OSName adds a readable name, and Environment.Version is the runtime
                // version.
                var os = Environment.OSVersion;
                Body.AppendLine("");
                Body.AppendLine("OS");
                Body.AppendLine("========");
                Body.AppendLine(CommonLib.HelperCode.SystemHelpers.OsProfile.OSName());
                Body.AppendLine("Platform: " + os.Platform.ToString());
                Body.AppendLine("ServicePack: " + os.ServicePack);
                Body.AppendLine("OS Version: " + os.Version);
                Body.AppendLine("CLR Version: " + Environment.Version);
                Body.AppendLine("Error text: ");
                Body.AppendLine(ErrorText);

                // The message goes to a fixed recipient with the subject "Error Report"; any
                // exception from building or handing over the message is caught below.
                var eml = new MAPI();
                eml.SetRecipient("support@vendor.example");
                eml.SendMailPopup("Error Report", Body.ToString());
            }
            catch (Exception ex)
            {
                // Only the exception message is shown, after a line break.
                MessageBoxHelper.Show("Error emailing: " + Environment.NewLine + ex.Message);
            }
        }
    }
}
