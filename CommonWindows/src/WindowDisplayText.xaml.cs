using System;
using System.Windows;

using CommonLib.HelperCode;


namespace CommonWindows
{
	/// <summary>
	/// This window is to show the new saved file name and, optionally, an error log
	/// </summary>
	public partial class WindowDisplayText : Window
	{
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="displayText">text to display in the window</param>
		/// <param name="titleText">text for the title bar</param>
		public WindowDisplayText(string displayText, string titleText)
		{
			InitializeComponent();
			DisplayText = displayText;
			TitleText = titleText;
			// DataContext is set on Loaded, so the text and the title bar binding show their
			// values only after the window loads.
			Loaded += windowMessage_Loaded;
		}

		private void windowMessage_Loaded(object sender, RoutedEventArgs e)
		{
			DataContext = this;
		}

		#region Dependency Properties
		/// <summary>
		/// Just a string to display in the window
		/// </summary>
		public string DisplayText
		{
			get { return (string)GetValue(DisplayTextProperty); }
			set { SetValue(DisplayTextProperty, value); }
		}
		public static readonly DependencyProperty DisplayTextProperty = DependencyProperty.Register("DisplayText", typeof(string), typeof(WindowDisplayText), new UIPropertyMetadata(string.Empty));

		/// <summary>
		/// Just some text to go into the title bar
		/// </summary>
		public string TitleText
		{
			get { return (string)GetValue(TitleTextProperty); }
			set { SetValue(TitleTextProperty, value); }
		}
		public static readonly DependencyProperty TitleTextProperty = DependencyProperty.Register("TitleText", typeof(string), typeof(WindowDisplayText), new UIPropertyMetadata(string.Empty));

		/// <summary>
		/// Show the Email Problem Report button
		/// </summary>
		public bool ShowEmailButton
		{
			get { return (bool)GetValue(ShowEmailButtonProperty); }
			set { SetValue(ShowEmailButtonProperty, value); }
		}
		/// <summary>
		/// Defaults to true, so the report button is visible unless the caller turns it off.
		/// </summary>
		public static readonly DependencyProperty ShowEmailButtonProperty = DependencyProperty.Register("ShowEmailButton", typeof(bool), typeof(WindowDisplayText), new PropertyMetadata(true));
		#endregion

		#region Event Handlers

		private void buttonCopy_Click(object sender, RoutedEventArgs e)
		{
			// Copies the whole text, not just the selection in the read-only box.
			Clipboard.SetDataObject(DisplayText);
		}

		private void buttonCancel_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void buttonEmail_Click(object sender, RoutedEventArgs e)
		{
			// A failure to create or open the mail window is shown to the user and not rethrown.
			try
			{
				var otlkMail = new MAPI();
				otlkMail.SendMailPopup(TitleText, DisplayText);
			}
			catch (Exception ex)
			{
				MessageBoxHelper.Show(
					"Error emailing: " + Environment.NewLine + ex.Message
				);
			}
		}
		#endregion
	}
}
