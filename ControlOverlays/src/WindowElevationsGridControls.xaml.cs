/*
 * Code-behind for a window whose DataContext is an elevations-grid overlay: Close shuts it, and
 * Export asks for a CSV path named after the overlay's display name, writes that single overlay
 * with UTM coordinates, and reports success or failure in a message box.
 */
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace ControlOverlays
{
	/// <summary>
	/// Interaction logic for WindowElevationsGridControls.xaml
	/// </summary>
	public partial class WindowElevationsGridControls : Window
	{

		public WindowElevationsGridControls()
        {
			InitializeComponent();
		}

		private void onClickClose(object sender, RoutedEventArgs args)
        {
			this.Close();
		}

		private void onClickExport(object sender, RoutedEventArgs e)
		{
			exportToCsv();
		}

		/// <summary>
		/// export the elevations grid to a csv file chosen by the user
		/// </summary>
		private void exportToCsv()
		{
			// DataContext must be an ElevationsGridOverlay; otherwise surface is null and the next
			// line throws before any dialog appears.
			var surface = this.DataContext as ElevationsGridOverlay;

			string exportFile = CommonLib.HelperCode.IO.FileIoHelpers.MakeValidFileName(surface.DisplayName + ".csv");

			var dlg = new Microsoft.Win32.SaveFileDialog
			{
				FileName = exportFile,
				Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
				AddExtension = true,
				FilterIndex = 1,
				RestoreDirectory = true,
				OverwritePrompt = true
			};

			bool? result = dlg.ShowDialog();

			// ShowDialog returns false or null when the dialog is cancelled or closed, so nothing
			// is written.
			if (result != true)
				return;

			try
            {
				LayerVariables.ExportToCsv(dlg.FileName, new List<LayerVariables>() { surface },
                                           CsvExportMode.Utm, null, ',', true, false);

				System.Windows.MessageBox.Show("Export to CSV complete", "Export to CSV",
                			MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
			catch (Exception ex)
            {
                // Failures are logged to telemetry and shown to the user rather than rethrown, so
                // the window stays open.
                CommonLib.Telemetry.TrackException(ex);

                System.Windows.MessageBox.Show("Export to CSV has failed: " + ex.Message, "Export to CSV",
                    MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
		}
	}
}
