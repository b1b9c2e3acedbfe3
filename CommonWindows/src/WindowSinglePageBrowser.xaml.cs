/*
 * Shows a block of text in a window, either passed in directly or downloaded as a string from a
 * URI. The URI constructor shows a placeholder and starts an asynchronous download through the
 * system proxy using the current user's credentials. The completion handler then replaces the
 * placeholder with the downloaded text or an error message.
 */
using System;
using System.Net;
using System.Windows;

namespace CommonWindows
{
    /// <summary>
    /// Interaction logic for WindowSinglePageBrowser.xaml
    /// </summary>
    public partial class WindowSinglePageBrowser : Window
    {
        public WindowSinglePageBrowser(Uri targetUri, string title)
        {
            InitializeComponent();

            Title = title;
            DataContext = this;

            textBoxInfo.Text = "Downloading info....";
            WebClient webClient = new WebClient();
            IWebProxy proxy = WebRequest.GetSystemWebProxy();
            proxy.Credentials = CredentialCache.DefaultCredentials;
            if (proxy != null) { webClient.Proxy = proxy; }
            webClient.DownloadStringCompleted += webClient_DownloadStringCompleted;
            // The constructor does not wait for the download; the completion event is raised on
            // the UI thread that started it, so the handler can set the text box directly.
            webClient.DownloadStringAsync(targetUri);
        }

        public WindowSinglePageBrowser(string pageText, string title)
        {
            InitializeComponent();

            Title = title;
            DataContext = this;
            textBoxInfo.Text = pageText;
        }

        void webClient_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                textBoxInfo.Text = e.Result;
            }
            else
            {
                textBoxInfo.Text = "Sorry some error occurred while attempting to download the module's info..." + Environment.NewLine + e.Error.Message;
            }
        }

        private void buttonOK_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
