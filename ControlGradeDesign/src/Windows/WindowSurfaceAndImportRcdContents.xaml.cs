/*
 * Window where the user reviews points taken from log records (metadata plus rows of string
 * fields) and builds a surface from them. The constructor hands the records to rcdList and
 * connects rcdList's point changes and pointsSurfacer's progress, import and close requests to
 * handlers here. Whenever rcdList's points change, they are pushed into pointsSurfacer, its old
 * raster is dropped, and the points are redrawn. Surfacing progress drives the busy indicator, and
 * a finished surface is re-raised through ImportSurfaceEvent. Keyboard shortcuts delete selected
 * points or export them to CSV, and the UTM zone and hemisphere are read from rcdList.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Input;
using ControlGradeDesign.UserControls;
using CommonLib.HelperCode;
using JdEicHelpers;
using Microsoft.Win32;
using MapLib;

#pragma warning disable CA1416 // Validate platform compatibility
namespace ControlGradeDesign.Windows
{
    /// <summary>
    /// Interaction logic for WindowSurfaceAndImportRcdContents.xaml
    /// </summary>
    public partial class WindowSurfaceAndImportRcdContents : Window
    {
        /// <summary>
        /// Sliding window of the last three keys pressed with Ctrl held; window_KeyDown compares it
        /// with C, S, V to start the CSV export.
        /// </summary>
        private readonly Queue<Key> _last3CtrlKeys = new Queue<Key>(3);

        public WindowSurfaceAndImportRcdContents(List<Tuple<LogMetadata, List<List<string>>>> rcdData)
        {
            InitializeComponent();

            rcdList.RcdData = rcdData;

            rcdList.PointsChangedEvent += rcdList_PointsChangedEvent;

            // The indicator is bound to the BusyStatus instance current at this moment, so
            // assigning a new BusyIndicationStatus later does not rebind it.
            busyIndicator.DataContext = BusyIndicationStatus;
            RootGrid.DataContext = this;
            pointsSurfacer.ProgressChangedEvent += pointsSurfacer_ProgressChangedEvent;
            pointsSurfacer.ImportSurfaceEvent += pointsSurfacer_ImportSurfaceEvent;
            pointsSurfacer.RequestCloseEvent += pointsSurfacer_RequestCloseEvent;

            Loaded += windowSurfaceAndImportRcdContents_Loaded;
            Closing += window_Closing;
        }

        private void windowSurfaceAndImportRcdContents_Loaded(object sender, RoutedEventArgs e)
        {
            rcdList.dataGridPointDataItems.SelectedIndex = 0;
        }

        private void pointsSurfacer_RequestCloseEvent(object sender, EventArgs e)
        {
            Close();
        }

        private void window_Closing(object sender, CancelEventArgs e)
        {
            // Confirmation is asked only when rcdList holds at least one point; a null store or
            // zero points closes without asking. Answering No cancels the close and leaves the
            // boundary list untouched.
            if (rcdList.Points is { NumberOfPoints: > 0 } &&
                MessageBox.Show("Are you sure you want to close this import window?", "Aloha snackbar!",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) == MessageBoxResult.No)
            {
                e.Cancel = true;
                return;
            }

            boundaryList.Clear();
        }

        public delegate void ImportSurfaceEventHandler(object sender, ImportSurfaceEventArgs importSurfaceEventArgs);

        /// <summary>
        /// Raised with this window as sender, carrying the arguments pointsSurfacer sent with its
        /// own import event.
        /// </summary>
        public event ImportSurfaceEventHandler ImportSurfaceEvent;

        private void pointsSurfacer_ImportSurfaceEvent(object sender, ImportSurfaceEventArgs importSurfaceEventArgs)
        {
            if (ImportSurfaceEvent != null) ImportSurfaceEvent.Invoke(this, importSurfaceEventArgs);
        }

        private void pointsSurfacer_ProgressChangedEvent(object sender, ProgressChangedEventArgs args)
        {
            // Progress codes: Int32.MinValue or 0 starts the indicator and Int32.MaxValue hides
            // it. Any other value, including 100, is shown as progress, so the indicator stays up
            // until MaxValue arrives.
            if (args.ProgressPercentage == Int32.MinValue || args.ProgressPercentage == 0)
            {
                BusyIndicationStatus.Start("Surfacing");
                return;
            }

            if (args.ProgressPercentage == Int32.MaxValue)
            {
                BusyIndicationStatus.ShowBusyIndicator = false;
                return;
            }

            // UserState becomes the caption text and the percentage becomes the bar value.
            BusyIndicationStatus.BusyIndicatorText = args.UserState.ToString();
            BusyIndicationStatus.BusyIndicatorProgressValue = args.ProgressPercentage;
        }


        private void rcdList_PointsChangedEvent(object sender, EventArgs e)
        {
            pointsSurfacer.OriginalPoints = rcdList.OriginalPoints;
            pointsSurfacer.Points = rcdList.Points;
            // Clearing SurfaceRasterStore drops any surface built from the previous points before
            // the new set is redrawn and its search radius recalculated.
            pointsSurfacer.SurfaceRasterStore = null;
            pointsSurfacer.UpdatePointsSelectButtonsIsEnabled();

            pointsSurfacer.RedrawPoints();
            pointsSurfacer.RecalculateSearchRadiusAsync();
        }

        private void window_KeyDown(object sender, KeyEventArgs e)
        {
            // Delete is marked handled whether or not any points are selected, so it never reaches
            // other controls.
            if (e.Key == Key.Delete)
            {
                if (pointsSurfacer.PointsSelectButtons.SelectedPointsExist)
                {
                    pointsSurfacer.DeleteSelectedPoints();
                }

                e.Handled = true;
            }

            // Any key pressed with Ctrl, other than LeftCtrl itself, enters the queue, and the
            // oldest entry drops out after three. For example, Ctrl+X, C, S, V leaves C, S, V and
            // starts the export. The queue is not cleared after a match, and every such key is
            // marked handled.
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && e.Key != Key.LeftCtrl)
            {
                _last3CtrlKeys.Enqueue(e.Key);
                if (_last3CtrlKeys.Count > 3) _last3CtrlKeys.Dequeue();
                if (_last3CtrlKeys.Count == 3)
                {
                    string s = String.Empty;
                    foreach (var key in _last3CtrlKeys)
                    {
                        s += key.ToString().ToUpperInvariant();
                    }

                    if (s == "CSV")
                    {
                        // Yes keeps the stored coordinates as UTM. No asks for longitude/latitude,
                        // but each point is converted only when a zone is set.
                        bool convertFromUtmToLl = false;
                        var data = new StringBuilder();
                        if (MessageBox.Show("Would you like this data in UTM?", "Coordinate choice", MessageBoxButton.YesNo,
                                MessageBoxImage.Question)
                            == MessageBoxResult.Yes)
                        {
                            data.AppendLine("UTMX,UTMY,Elevation");
                        }
                        else
                        {
                            convertFromUtmToLl = true;
                            data.AppendLine("Longitude,Latitude,Elevation");
                        }

                        for (var i = 0; i < (rcdList.Points?.NumberOfPoints ?? 0); i++)
                        {
                            XYZPoint xyz = rcdList.Points.Points[i];
                            if (convertFromUtmToLl && UTMZoneIsSet)
                            {
                                // The zone string joins the number and the hemisphere: zone 12
                                // with "N" gives "12N".
                                xyz = CoordsConvert.ConvertUtmToLl(xyz, $"{UTMZone}{UTMNS}");
                            }

                            // Invariant formatting keeps a dot as the decimal separator, so commas
                            // only separate fields in any user culture.
                            data.AppendLine(FormattableString.Invariant($"{xyz.X},{xyz.Y},{xyz.Z}"));
                        }

                        var saveFileDialog = new SaveFileDialog
                        {
                            Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                            AddExtension = true,
                            FilterIndex = 1,
                            RestoreDirectory = true,
                            OverwritePrompt = true
                        };
                        // Nothing is written if the dialog is cancelled; the beep follows a
                        // completed write.
                        if (saveFileDialog.ShowDialog() == true)
                        {
                            File.WriteAllText(saveFileDialog.FileName, data.ToString());
                            Beeper.Beep(800, 200);
                        }
                    }
                }

                e.Handled = true;
            }
        }

        /// <summary>
        /// The zone and hemisphere are stored on rcdList; this window only forwards them.
        /// </summary>
        public int UTMZone
        {
            get => rcdList.UTMZone;
            set => rcdList.UTMZone = value;
        }

        public string UTMNS
        {
            get => rcdList.UTMNS;
            set => rcdList.UTMNS = value;
        }

        /// <summary>
        /// -1 stands for no zone; any other value, valid or not, counts as set.
        /// </summary>
        public bool UTMZoneIsSet => UTMZone != -1;

        /// <summary>
        /// The BusyStatus given as the metadata default is one object shared by every window of
        /// this type that never assigns its own.
        /// </summary>
        public static readonly DependencyProperty BusyIndicationStatusProperty =
            DependencyProperty.Register(nameof(BusyIndicationStatus),
                typeof(BusyStatus),
                typeof(WindowSurfaceAndImportRcdContents),
                new FrameworkPropertyMetadata(new BusyStatus(), OnBusyIndicationStatusPropertyChanged));

        /// <summary>
        ///     Busy Indicator Status
        /// </summary>
        public BusyStatus BusyIndicationStatus
        {
            get => (BusyStatus)GetValue(BusyIndicationStatusProperty);
            set => SetValue(BusyIndicationStatusProperty, value);
        }

        public static void OnBusyIndicationStatusPropertyChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
        }

        private void onRemoveSurface(object sender, RoutedEventArgs e)
        {
            PointSurfacer.SurfacePointsCommand.Execute(null, pointsSurfacer);
        }
    }
}
