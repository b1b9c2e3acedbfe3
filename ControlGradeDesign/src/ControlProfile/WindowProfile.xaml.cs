/*
 * Shows profile charts for the ProfileData assigned to Data and routes the window's buttons and
 * selection events to the ProfileEditor held in Data.Editor. Tab and selection changes redraw the
 * profile, closing the window clears the editor, export writes CSV through the editor, and the
 * capture buttons copy a chart image to the clipboard by way of a temporary bitmap file.
 */
using ControlLayerManagement.Models;
using CommonLib.HelperCode;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.ComponentModel;
using OxyPlot;
using OxyPlot.Wpf;
using System.IO;

namespace ControlProfile
{
    public partial class WindowProfile : Window
    {
        public static readonly DependencyProperty LayersProperty = DependencyProperty.Register("ProfileData", typeof(LayerVariables), typeof(WindowProfile));

        public WindowProfile()
        {
            this.InitializeComponent();

            // Data is read at load time, so it has to be assigned before the window is shown;
            // export is enabled only when saving is not globally disallowed.
            this.Loaded += (s, e) =>
            {
                this.grid.DataContext = this.Data;
                this.buttonExportToCsv.IsEnabled = !CommonLib.HelperCode.GlobalProperties.DisallowSave;
            };

            this.Closed += this.onClosed;
        }

        /// <summary>
        /// The as cast yields null when Data.Editor is not a ProfileEditor, and every handler that
        /// uses it would then throw; it is read again on each use, so it follows a replaced Data.
        /// </summary>
        private ProfileEditor _editor { get { return this.Data.Editor as ProfileEditor; } }

        public ProfileData Data
        {
            get { return (ProfileData)GetValue(LayersProperty); }
            set { SetValue(LayersProperty, value); }
        }

        private void onTabSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs args)
        {
            this._editor.UpdateProfile();
            return;
        }

        private void onClickClose(object sender, System.Windows.RoutedEventArgs args)
        {
            this.Close();
            return;
        }

        private void onClosed(object sender, System.EventArgs args)
        {
            this._editor.Clear();
            return;
        }

        private void onClickExport(object sender, System.Windows.RoutedEventArgs args)
        {
            Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog()
            {
                Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                AddExtension = true,
                FilterIndex = 1,
                RestoreDirectory = true,
                OverwritePrompt = true
            };

            // ShowDialog returns a nullable bool; cancelling or closing the dialog gives false or
            // null and nothing is written.
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                // A false result means the editor had nothing to write, which is reported as
                // information rather than an error; only file access exceptions are caught here,
                // and any other failure propagates.
                if (this._editor.ExportToCsv(dialog.FileName) == false)
                {
                    MessageBox.Show("No data to export.", "Export to CSV", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
            }
            catch (Exception exception) when (exception is IOException || exception is DirectoryNotFoundException || exception is UnauthorizedAccessException)
            {
                MessageBox.Show($"Export to CSV has failed due to a file access error ({exception.Message})", "Export to CSV", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void buttonChartAbsoluteCapture_Click(object sender, RoutedEventArgs e)
        {
            CopyOxyPlotToClipboard(this.chartAbsolute);
        }

        private void buttonChartSlopeCapture_Click(object sender, RoutedEventArgs e)
        {
            CopyOxyPlotToClipboard(this.chartSlope);
        }

        public static void CopyOxyPlotToClipboard(PlotView plotView)
        {
            try
            {
                // GetTempFileName creates an empty, uniquely named file; the chart is saved over
                // it, loaded back, copied to the clipboard and then deleted, and the beep sounds
                // only when every step succeeds, while any exception is shown and sent to
                // telemetry instead.
                string filenameOxyPlotSaveBitmap = System.IO.Path.GetTempFileName();
                plotView.SaveBitmap(filenameOxyPlotSaveBitmap);
                WindowProfile.GetImageFromFile_ThenSetToClipboard_ThenDeleteFile(filenameOxyPlotSaveBitmap);
                CommonLib.HelperCode.Sound.ButtonBeep();
            }

            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("There was an issue with the copy" + Environment.NewLine + Environment.NewLine + ex.Message, "Problem copying chart to clipboard");
                CommonLib.Telemetry.TrackException(ex);
            }
        }

        public static void GetImageFromFile_ThenSetToClipboard_ThenDeleteFile(string fileThatWillBeDeleted)
        {
            System.Windows.Clipboard.SetImage(((BitmapSource)WindowProfile.BitmapFromUri(new Uri(fileThatWillBeDeleted))).Clone());
            System.IO.File.Delete(fileThatWillBeDeleted);
        }

        public static ImageSource BitmapFromUri(Uri source)
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = source;
            // OnLoad decodes the whole image during EndInit and releases the file, which lets the
            // caller delete the temporary file straight after.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            return bitmap;
        }

        private void redrawPlotEvent(object sender, SelectionChangedEventArgs e)
        {
            this._editor.UpdateProfile();
        }
    }
}
