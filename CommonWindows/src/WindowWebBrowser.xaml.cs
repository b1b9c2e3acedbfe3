/*
 * Hosts a browser control that navigates to a given URI. PageTitle is a dependency property so
 * that markup can bind to it through the data context. The Navigated and LoadCompleted handlers
 * are attached but do nothing, and the OK button just closes the window.
 */
using System;
using System.Windows;

namespace CommonWindows
{
    /// <summary>
    /// Interaction logic for WindowWebBrowser.xaml
    /// </summary>
    public partial class WindowWebBrowser : Window
    {
        public static readonly DependencyProperty PageTitleProperty =
            DependencyProperty.Register("PageTitle", typeof(string), typeof(WindowWebBrowser),
            new UIPropertyMetadata(string.Empty));

        public WindowWebBrowser(Uri targetUri, string title)
        {
            InitializeComponent();

            PageTitle = title;
            DataContext = this;

            webBrowser.Navigated += webBrowser_Navigated;
            webBrowser.LoadCompleted += webBrowser_LoadCompleted;
            // Navigate returns before the page has loaded, so loading continues after the
            // constructor finishes.
            webBrowser.Navigate(targetUri);

        }
        public string PageTitle
        {
            get { return (string)GetValue(PageTitleProperty); }
            set { SetValue(PageTitleProperty, value); }
        }

        void webBrowser_LoadCompleted(object sender, System.Windows.Navigation.NavigationEventArgs e) { }

        void webBrowser_Navigated(object sender, System.Windows.Navigation.NavigationEventArgs e) { }

        private void buttonOK_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
