/*
 * Shows a text prompt inside an Xceed ChildWindow and reports the answer through callbacks rather
 * than a dialog result. Show stores the callbacks, resets the close mode, sets Text, sets up the
 * buttons and window style, and then opens the window non-modally. Clicking OK records
 * MessageBoxResult.OK before closing. Any other way of closing leaves the mode null, so the Closed
 * handler reports Cancel along with the current Text. ContainerWindow must be set before Show,
 * because Show uses it without a null check.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Xceed.Wpf.Toolkit;

namespace CommonWindows
{
	/// <summary>
	/// Interaction logic for RequestTextPage.xaml
	/// </summary>
	public partial class RequestTextPage : UserControl
	{
		public static readonly DependencyProperty ContainerWindowProperty =
			DependencyProperty.Register("ContainerWindow", typeof(ChildWindow), typeof(RequestTextPage), new UIPropertyMetadata(null));

		public static readonly DependencyProperty QuestionProperty =
			DependencyProperty.Register("Question", typeof(string), typeof(RequestTextPage), new PropertyMetadata("Please enter:"));

		public static readonly DependencyProperty TextProperty =
			DependencyProperty.Register("Text", typeof(string), typeof(RequestTextPage), new FrameworkPropertyMetadata(string.Empty, OnTextChanged));

		public static readonly DependencyProperty ErrorProperty =
			DependencyProperty.Register("Error", typeof(string), typeof(RequestTextPage), new UIPropertyMetadata(null));

		Action<string> _errorCheck;
		Action<MessageBoxResult, string> _onClose;
		/// <summary>
		/// Stays null until OK is clicked; closed turns null into Cancel.
		/// </summary>
		MessageBoxResult? _closeMode;

		public RequestTextPage()
		{
			InitializeComponent();
			DataContext = this;
		}

		public ChildWindow ContainerWindow
		{
			get { return (ChildWindow)GetValue(ContainerWindowProperty); }
			set { SetValue(ContainerWindowProperty, value); }
		}

		public string Question
		{
			get { return (string)GetValue(QuestionProperty); }
			set { SetValue(QuestionProperty, value); }
		}
		public string Text
		{
			get { return (string)GetValue(TextProperty); }
			set { SetValue(TextProperty, value); }
		}

		/// <summary>
		/// Runs each time the Text value actually changes and passes the new string to the onUpdate
		/// callback given to Show. Setting Text to the value it already holds does not call it.
		/// </summary>
		public static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var page = d as RequestTextPage;

			if(page._errorCheck != null)
			{
				page._errorCheck(e.NewValue as string);
			}
		}

		public string Error
		{
			get { return (string)GetValue(ErrorProperty); }
			set { SetValue(ErrorProperty, value); }
		}

		public void Show(string question, string defaultValue, MessageBoxButton buttons, Action<string> onUpdate = null, Action<MessageBoxResult,string> onClose = null)
		{
			Question = question;
			// The callback is stored before Text is set, so it is called with the default value.
			// That holds only if the default differs from the current Text.
			_errorCheck = onUpdate;
			Text = defaultValue; // set to default value.
			_onClose = onClose;
			// Cleared so that an OK from an earlier showing of the same page is not reported
			// again.
			_closeMode = null;

			CancelButton.Visibility = CancelButton.Visibility = Visibility.Collapsed;
			ContainerWindow.WindowStyle = WindowStyle.None;

			// OK shows only the OK button and keeps the borderless style. OKCancel shows both
			// buttons and gives the window a single border. Any other value falls through with the
			// visibility set above.
			switch (buttons)
			{
				case MessageBoxButton.YesNoCancel:
				case MessageBoxButton.YesNo:
					throw new NotImplementedException();
				case MessageBoxButton.OK:
					OKButton.Visibility = Visibility.Visible;
					break;
				case MessageBoxButton.OKCancel:
					OKButton.Visibility = CancelButton.Visibility = Visibility.Visible;
					ContainerWindow.WindowStyle = WindowStyle.SingleBorderWindow;
					break;
				default:
					break;
			}

			ContainerWindow.WindowStartupLocation = Xceed.Wpf.Toolkit.WindowStartupLocation.Center;
			// Removing the handler before adding it keeps a single subscription when Show is
			// called again on the same window. Otherwise onClose would fire once for each earlier
			// call.
			ContainerWindow.Closed -= closed;
			ContainerWindow.Closed += closed;

			ContainerWindow.Show(); // non-modal, otherwise doesn't work.
		}

		private void buttonOk_Click(object sender, RoutedEventArgs e)
		{
			_closeMode = MessageBoxResult.OK;
			ContainerWindow.Close();
		}

		private void buttonClose_Click(object sender, RoutedEventArgs args)
		{
			ContainerWindow.Close();
		}

		/// <summary>
		/// Fires however the window closes. For example, after the close button the callback
		/// receives (Cancel, Text); after OK it receives (OK, Text).
		/// </summary>
		private void closed(object sender, EventArgs e)
		{
			// We can't use DialogResult on a non-modal showing, so we emulate that behaviour.
			if (_onClose != null)
				_onClose(_closeMode ?? MessageBoxResult.Cancel, Text);
		}
	}
}
