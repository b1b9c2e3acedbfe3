/*
 * Reading runs the supplied delegate on a worker thread, sends progress back to the bar and status
 * text, and disables both buttons until it ends. Only a change of list selection re-enables
 * Import. Each Import click raises the event again, so one session can import several times before
 * Close sets the result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ControlGradeDesign.Windows;
using ControlLayerManagement.Models;
using MapLib;

namespace ControlGradeDesign
{
    /// <summary>
    /// Reads a surface file at a chosen pixel size and offers its elevation layers for import, one
    /// or all at a time; the file's other layers wait in NonElevationOverlayList. Import raises
    /// ImportSurfaceEvent; the dialog result is true once anything was imported.
    /// </summary>
    public partial class ImportElevationsWindow : Window
    {
        /// <summary>
        /// Called as _read(progress, pixelSize) inside Task.Run, so it runs off the UI thread and
        /// reaches the controls only through the progress handler.
        /// </summary>
        private readonly Func<ProgressChangedEventHandler, double, List<LayerVariables>> _read;
        private bool _imported;

        public delegate void ImportSurfaceEventHandler(object sender, ImportSurfaceEventArgs importSurfaceEventArgs);
        public event ImportSurfaceEventHandler ImportSurfaceEvent;

        public IElevationsReader Reader { get; }
        public int UtmZone { get; }
        public string UtmNs { get; }
        public List<LayerVariables> AllImportLayers { get; private set; } = new List<LayerVariables>();
        public List<LayerVariables> NonElevationOverlayList { get; set; } = new List<LayerVariables>();
        public LayerVariables SelectedLayer => listBoxLayers.SelectedItem as LayerVariables;
        public bool ImportAllLayers => checkBoxImportAll.IsChecked == true;

        /// <summary>
        /// A pixel size of NaN means no existing layer to match, and 2 m is offered first.
        /// </summary>
        public ImportElevationsWindow(Func<ProgressChangedEventHandler, double, List<LayerVariables>> read, IElevationsReader reader, int utmZone, string utmNs, double pixelSize)
        {
            InitializeComponent();
            _read = read;
            Reader = reader;
            UtmZone = utmZone;
            UtmNs = utmNs;
            var sizes = new List<double> { 0.25, 0.5, 1, 2, 4, 8, 16, 32, 64, 128, 256, 512 };
            comboBoxPixelSize.ItemsSource = sizes;
            // Setting SelectedItem to a value that is not in the list leaves nothing selected, so
            // the adjusted size has to equal one of these entries exactly.
            comboBoxPixelSize.SelectedItem = double.IsNaN(pixelSize) ? 2.0 : GridHelpers.GetNearestAcceptableGridCellSize(pixelSize, true);
        }

        private async void buttonRead_Click(object sender, RoutedEventArgs e)
        {
            var pixelSize = (double)comboBoxPixelSize.SelectedItem;
            buttonRead.IsEnabled = false;
            buttonImport.IsEnabled = false;
            // Reports arrive on the worker thread. Dispatcher.Invoke blocks the worker until the
            // UI thread has updated the bar and text, and a UserState that is not a string clears
            // the status.
            ProgressChangedEventHandler progress = (s, args) => Dispatcher.Invoke(() =>
            {
                progressBar.Value = args.ProgressPercentage;
                textStatus.Text = args.UserState as string ?? string.Empty;
            });
            try
            {
                // A null result becomes an empty list, which leads to the no-elevations message.
                var layers = await Task.Run(() => _read(progress, pixelSize)) ?? new List<LayerVariables>();
                // Cast turns the items back into LayerVariables to match the property type. For
                // example, three elevation layers and two others give three list entries and two
                // entries in NonElevationOverlayList.
                AllImportLayers = layers.OfType<ElevationLayerVariables>().Cast<LayerVariables>().ToList();
                NonElevationOverlayList = layers.Where(l => !(l is ElevationLayerVariables)).ToList();
                listBoxLayers.ItemsSource = AllImportLayers;
                listBoxLayers.SelectedIndex = AllImportLayers.Count > 0 ? 0 : -1;
                textStatus.Text = AllImportLayers.Count > 0 ? string.Empty : "No elevations were found in this file.";
            }
            catch (Exception ex)
            {
                textStatus.Text = ex.Message;
            }
            finally
            {
                // Import is not re-enabled here; it follows the list selection. After a failed
                // read it stays disabled until the selection changes.
                buttonRead.IsEnabled = true;
                progressBar.Value = 0;
            }
        }

        private void listBoxLayers_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            buttonImport.IsEnabled = SelectedLayer != null;
        }

        private void buttonImport_Click(object sender, RoutedEventArgs e)
        {
            // The args carry only the resolution. The choice of one layer or all of them is read
            // from this window, passed as sender, through SelectedLayer and ImportAllLayers.
            ImportSurfaceEvent?.Invoke(this, new ImportSurfaceEventArgs { Resolution = (double)comboBoxPixelSize.SelectedItem });
            _imported = true;
        }

        private void buttonClose_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = _imported;
        }
    }
}
