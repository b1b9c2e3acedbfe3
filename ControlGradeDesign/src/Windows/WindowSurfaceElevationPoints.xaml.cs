/*
 * Window where the user reviews named sets of elevation points and turns them into a surface, fed
 * with (description, PointsStore, RasterStore) entries. xyzDataList presents the sets; whenever
 * its points change, they are pushed into pointsSurfacer, its raster is cleared, and the points
 * are redrawn with a recalculated search radius. pointsSurfacer's progress drives the busy
 * indicator, and its import and close requests are forwarded to ImportSurfaceEvent and Close. On
 * closing, the window detaches every handler it attached, then empties and nulls its point lists,
 * map layers, data contexts and control references.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using ControlGradeDesign.UserControls;
using CommonLib.HelperCode;
using MapLib;
using Microsoft.Win32;

#pragma warning disable CA1416 // Validate platform compatibility

namespace ControlGradeDesign.Windows
{
    public partial class WindowSurfaceElevationPoints
    {
        public delegate void ImportSurfaceEventHandler(object sender, ImportSurfaceEventArgs importSurfaceEventArgs);

        public delegate void NoArgDelegate();

        private readonly Queue<Key> _last3CtrlKeys = new Queue<Key>(3);

        /// <summary>
        /// Overload for sets without a raster: each (desc, pointsStore) pair becomes a tuple whose
        /// RasterStore is null.
        /// </summary>
        public WindowSurfaceElevationPoints(List<(string desc, PointsStore pointsStore)> xyzData,
            bool isInPreviewMode) : this(
            xyzData.Select(d => Tuple.Create<string, PointsStore, RasterStore>(d.desc, d.pointsStore, null)).ToList(),
            isInPreviewMode)
        {
        }

        public WindowSurfaceElevationPoints(List<Tuple<string, PointsStore, RasterStore>> xyzData, bool isInPreviewMode)
        {
            InitializeComponent();

            xyzDataList.Data = xyzData;

            xyzDataList.PointsChangedEvent += xyzDataList_PointsChangedEvent;

            // The indicator is bound to the BusyStatus instance current here; a later reassignment
            // of BusyIndicationStatus is not picked up by it.
            busyIndicator.DataContext = BusyIndicationStatus;
            RootGrid.DataContext = this;
            pointsSurfacer.ProgressChangedEvent += pointsSurfacer_ProgressChangedEvent;
            pointsSurfacer.ImportSurfaceEvent += pointsSurfacer_ImportSurfaceEvent;
            pointsSurfacer.RequestCloseEvent += pointsSurfacer_RequestCloseEvent;

            Loaded += windowSurfaceElevationPoints_Loaded;
            Closing += window_Closing;
        }

        private void windowSurfaceElevationPoints_Loaded(object sender, RoutedEventArgs e)
        {
            xyzDataList.dataGridPointDataItems.SelectedIndex = 0;
        }

        private void pointsSurfacer_RequestCloseEvent(object sender, EventArgs e)
        {
            Close();
        }

        private void window_Closing(object sender, CancelEventArgs e)
        {
            // The question is asked only if xyzDataList holds at least one point. Answering No
            // cancels the close before any teardown below runs, so the window stays fully usable.
            if (xyzDataList.Points is { NumberOfPoints: > 0 } &&
                MessageBox.Show("Are you sure you want to close this import window?", "Aloha snackbar!",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) == MessageBoxResult.No)
            {
                e.Cancel = true;
                return;
            }

            // Handlers are detached before anything is nulled, so setting xyzDataList.Points to
            // null below cannot reach xyzDataList_PointsChangedEvent while fields are being torn
            // down. Removing window_Closing keeps this teardown from running a second time against
            // null references.
            xyzDataList.PointsChangedEvent -= xyzDataList_PointsChangedEvent;

            pointsSurfacer.ProgressChangedEvent -= pointsSurfacer_ProgressChangedEvent;
            pointsSurfacer.ImportSurfaceEvent -= pointsSurfacer_ImportSurfaceEvent;
            pointsSurfacer.RequestCloseEvent -= pointsSurfacer_RequestCloseEvent;

            Loaded -= windowSurfaceElevationPoints_Loaded;
            Closing -= window_Closing;

            // Store contents are emptied before references are dropped. pointsSurfacer may hold
            // the same PointsStore, because xyzDataList_PointsChangedEvent assigns
            // xyzDataList.Points to it directly.
            xyzDataList.Data = null;
            xyzDataList.OriginalPoints = null;
            xyzDataList.Points?.Points?.Clear();
            xyzDataList.Points = null;
            xyzDataList.SelectedData = null;
            // From here on xyzDataList is null; nothing below touches it.
            xyzDataList = null;

            busyIndicator.DataContext = null;
            RootGrid.DataContext = null;

            // The surfacer is told to cancel before its map layers are deleted and its points
            // released.
            pointsSurfacer.Cancel();
            pointsSurfacer.mapper.DeleteAllLayers();

            pointsSurfacer.OriginalPoints = null;
            pointsSurfacer.Points?.Points?.Clear();
            pointsSurfacer.Points = null;
            pointsSurfacer = null;
            BusyIndicationStatus = null;

            boundaryList.Clear();
        }

        public event ImportSurfaceEventHandler ImportSurfaceEvent;

        private void pointsSurfacer_ImportSurfaceEvent(object sender, ImportSurfaceEventArgs importSurfaceEventArgs)
        {
            if (ImportSurfaceEvent != null) ImportSurfaceEvent.Invoke(this, importSurfaceEventArgs);
        }

        private void pointsSurfacer_ProgressChangedEvent(object sender, ProgressChangedEventArgs args)
        {
            if (args.ProgressPercentage == Int32.MinValue || args.ProgressPercentage == 0)
            {
                BusyIndicationStatus.Start("Surfacing");
                return;
            }

            // Same progress codes as the log-record window, except that 100 also hides the
            // indicator, so a run reporting 100 ends it without needing Int32.MaxValue.
            if (args.ProgressPercentage == 100 || args.ProgressPercentage == Int32.MaxValue)
            {
                BusyIndicationStatus.ShowBusyIndicator = false;
                return;
            }

            // Any value between those codes is shown as progress, with UserState as the caption.
            BusyIndicationStatus.BusyIndicatorText = args.UserState.ToString();
            BusyIndicationStatus.BusyIndicatorProgressValue = args.ProgressPercentage;
        }


        private void xyzDataList_PointsChangedEvent(object sender, EventArgs e)
        {
            pointsSurfacer.OriginalPoints = xyzDataList.OriginalPoints;
            pointsSurfacer.Points = xyzDataList.Points;
            // Points are handed over first; then the old raster is dropped, so the select buttons
            // and the redraw work from the new set only.
            pointsSurfacer.SurfaceRasterStore = null;
            pointsSurfacer.UpdatePointsSelectButtonsIsEnabled();

            pointsSurfacer.RedrawPoints();
            pointsSurfacer.RecalculateSearchRadiusAsync();
        }

        private void window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {
                // Deletion only happens when points are selected, but Delete is marked handled
                // either way.
                if (pointsSurfacer.PointsSelectButtons.SelectedPointsExist)
                {
                    pointsSurfacer.DeleteSelectedPoints();
                }

                e.Handled = true;
            }

            // Keys pressed with Ctrl, except LeftCtrl, fill a three-slot sliding queue. For
            // example, Ctrl+A, C, S, V leaves C, S, V and triggers the export; the queue is not
            // reset after a match.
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
                            // No selects longitude/latitude headers; points are converted only
                            // when a zone has been set.
                            convertFromUtmToLl = true;
                            data.AppendLine("Longitude,Latitude,Elevation");
                        }

                        for (var i = 0; i < (xyzDataList.Points?.NumberOfPoints ?? 0); i++)
                        {
                            XYZPoint xyz = xyzDataList.Points.Points[i];
                            if (convertFromUtmToLl && UTMZoneIsSet)
                            {
                                // The zone string joins the number and the hemisphere, so zone 33
                                // with "S" gives "33S".
                                xyz = CoordsConvert.ConvertUtmToLl(xyz, $"{UTMZone}{UTMNS}");
                            }

                            // Invariant culture keeps the decimal separator a dot, so the commas
                            // stay unambiguous field separators.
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
                        // A cancelled dialog writes nothing; the beep signals a finished write.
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
        /// The zone and hemisphere live on xyzDataList; -1 means no zone is set.
        /// </summary>
        public int UTMZone
        {
            get => xyzDataList.UTMZone;
            set => xyzDataList.UTMZone = value;
        }

        public string UTMNS
        {
            get => xyzDataList.UTMNS;
            set => xyzDataList.UTMNS = value;
        }

        public bool UTMZoneIsSet => UTMZone != -1;

        /// <summary>
        /// Reads and writes pointsSurfacer.SearchRadius directly; the window keeps no copy.
        /// </summary>
        public double SearchRadius
        {
            get => pointsSurfacer.SearchRadius;
            set => pointsSurfacer.SearchRadius = value;
        }

        /// <summary>
        /// There is no change callback. The BusyStatus default object is shared by every window of
        /// this type that does not assign its own.
        /// </summary>
        public static readonly DependencyProperty BusyIndicationStatusProperty =
            DependencyProperty.Register(nameof(BusyIndicationStatus),
                typeof(BusyStatus),
                typeof(WindowSurfaceElevationPoints),
                new FrameworkPropertyMetadata(new BusyStatus()));

        /// <summary>
        /// Busy Indicator Status
        /// </summary>
        public BusyStatus BusyIndicationStatus
        {
            get => (BusyStatus)GetValue(BusyIndicationStatusProperty);
            set => SetValue(BusyIndicationStatusProperty, value);
        }


        public static readonly DependencyProperty ShiftLinesSectionVisibilityProperty = DependencyProperty.Register(
            nameof(ShiftLinesSectionVisibility), typeof(Visibility), typeof(WindowSurfaceElevationPoints),
            new PropertyMetadata(Visibility.Visible));

        /// <summary>
        /// Defaults to Visible and has no change callback; callers change it by setting the
        /// property.
        /// </summary>
        public Visibility ShiftLinesSectionVisibility
        {
            get => (Visibility)GetValue(ShiftLinesSectionVisibilityProperty);
            set => SetValue(ShiftLinesSectionVisibilityProperty, value);
        }

        private void onRemoveSurface(object sender, RoutedEventArgs e)
        {
            PointSurfacer.SurfacePointsCommand.Execute(null, pointsSurfacer);
        }
    }
}
