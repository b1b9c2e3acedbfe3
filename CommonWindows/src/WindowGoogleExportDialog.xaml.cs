using System.Windows;
using CommonLib;
using CommonLib.HelperCode;

namespace CommonWindows
{
	/// <summary>
	/// This dialog is for the Google Export choices
	/// </summary>
	public partial class WindowGoogleExportDialog : Window
	{
		public WindowGoogleExportDialog()
		{
			InitializeComponent();
			DisallowSave = GlobalProperties.DisallowSave;
			// Stays None when the window is cancelled.
			GoogleExportType = GoogleExportTypes.None; // default, so if the window is cancelled, returns this
			DataContext = this;
			Loaded += windowGoogleExportDialog_Loaded;
			Closing += windowUtmOrLlDialog_Closing;
			// Stays true unless an export button is pressed.
			IsCancelled = true; // this will be changed to false when user presses OK
		}

		private void windowGoogleExportDialog_Loaded(object sender, RoutedEventArgs e)
		{
			
		}

		private void windowUtmOrLlDialog_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Setting DialogResult is only valid for a window opened with ShowDialog; WPF throws
			// for a window opened with Show.
			DialogResult = !IsCancelled;
		}

		private void buttonCancel_Click(object sender, RoutedEventArgs e)
		{
			// Resets the choice, so Cancel always returns None.
			GoogleExportType = GoogleExportTypes.None;
			Close();
		}

		public GoogleExportTypes GoogleExportType { get; set; }
		public bool DisallowSave
		{
			get; set;
		}

		private void buttonKmz_Click(object sender, RoutedEventArgs e)
		{
			GoogleExportType = GoogleExportTypes.Kmz;
			IsCancelled = false;
			Close();
		}

		private void buttonGoogleEarth_Click(object sender, RoutedEventArgs e)
		{
			GoogleExportType = GoogleExportTypes.GoogleEarth;
			IsCancelled = false;
			Close();
		}

		/// <summary>
		/// Provides a simple way to have this window return the result of the dialog
		/// </summary>
		public bool IsCancelled
		{
			get; set;
		}
	}
}
