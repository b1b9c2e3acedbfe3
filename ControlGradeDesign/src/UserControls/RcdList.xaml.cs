using MapLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using JdEicHelpers;
using CommonLib.HelperCode;
using System.Windows.Threading;

namespace ControlGradeDesign.UserControls
{
    /// <summary>
    /// Interaction logic for RcdList.xaml
    /// </summary>
    public partial class RcdList : DataPointSourceUserControl
    {
        /// <summary>
        /// Delays and merges rebuilds when MaxVerticalError changes quickly, for example while a
        /// spinner is held down.
        /// </summary>
        readonly DispatcherTimer _verticalAccuracyUpdateTimer = new();
        public RcdList()
        {
            InitializeComponent();

            SelectedRcdData = new List<Tuple<LogMetadata, List<List<string>>>>();
            _verticalAccuracyUpdateTimer.Tick += verticalAccuracyUpdateTimer_Tick;
            DataContext = this;
        }

        /// <summary>
        /// The timer fires once: it disables itself and then rebuilds, so it cannot tick again
        /// while the rebuild's message box is open.
        /// </summary>
        private void verticalAccuracyUpdateTimer_Tick(object sender, EventArgs e)
        {
            _verticalAccuracyUpdateTimer.IsEnabled = false;
            convertSelectedRcdDataToPointStore();
        }

        /// <summary>
        /// Every call restarts the one-second countdown, so only the last change in a burst
        /// triggers a rebuild.
        /// </summary>
        public void ApplyTimeDelayedVerticalAccuracyUpdate()
        {
            _verticalAccuracyUpdateTimer.IsEnabled = false; // Stop it if it is already enabled, by definition this new request is subservient.
            _verticalAccuracyUpdateTimer.Interval = new TimeSpan(0, 0, 1); // one second delay
            _verticalAccuracyUpdateTimer.IsEnabled = true; // start it up and provide new time
        }


        private void dataGridPointDataItems_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            foreach (Tuple<LogMetadata, List<List<string>>> item in e.RemovedItems) if (SelectedRcdData.Contains(item)) SelectedRcdData.Remove(item);
            foreach (Tuple<LogMetadata, List<List<string>>> item in e.AddedItems) SelectedRcdData.Add(item);

            convertSelectedRcdDataToPointStore();
        }

        public List<Tuple<LogMetadata, List<List<string>>>> RcdData
        {
            get { return (List<Tuple<LogMetadata, List<List<string>>>>)GetValue(RcdDataProperty); }
            set { SetValue(RcdDataProperty, value); }
        }
        public static readonly DependencyProperty RcdDataProperty =
            DependencyProperty.Register("RcdData", typeof(List<Tuple<LogMetadata, List<List<string>>>>), typeof(RcdList));

        public List<Tuple<LogMetadata, List<List<string>>>> SelectedRcdData { get; set; }

        /// <summary>
        /// Max vertical accuracy for matched points-to-raw GPS accuracy...
        /// </summary>
        public double MaxVerticalError
        {
            get { return (double)GetValue(MaxVerticalErrorProperty); }
            set { SetValue(MaxVerticalErrorProperty, value); }
        }
        public static readonly DependencyProperty MaxVerticalErrorProperty =
            DependencyProperty.Register("MaxVerticalError", typeof(double), typeof(RcdList), 
                new FrameworkPropertyMetadata(0.025, OnMaxVerticalErrorPropertyChanged));

        public static void OnMaxVerticalErrorPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var rcdList = (RcdList)d;
            rcdList.ApplyTimeDelayedVerticalAccuracyUpdate();
        }

        /// <summary>
        /// Columns used: 0 longitude, 1 latitude, 2 elevation in metres, 5 reported vertical
        /// accuracy in millimetres. Logs with fewer columns, or columns of unequal length, are
        /// skipped.
        /// </summary>
        private void convertSelectedRcdDataToPointStore()
        {
            PointsStore pointsStore = new PointsStore();
            pointsStore.CollectionChanged += pointsStore_CollectionChanged;
            if (SelectedRcdData.Count > 0)
            {
                // The first pass only gathers coordinates to fix the zone. Points with zero
                // latitude or longitude are dropped from it, although the second pass does not
                // drop them.
                List<Point> latLons = new();
                foreach (var rd in SelectedRcdData)
                {
                    List<List<string>> L = rd.Item2;
                    if (L.Count >= 2 && L[0].Count == L[1].Count)
                    {
                        for (int i = 0; i < L[0].Count; i++)
                        {
                            var p = new Point(Convert.ToDouble(L[0][i]), Convert.ToDouble(L[1][i]));
                            if (p.X != 0 && p.Y != 0) latLons.Add(p);
                        }
                    }
                }
                // If no zone can be settled, nothing is published and the previous Points stay as
                // they were.
                if (!getUtmZone(latLons)) return;
                pointsStore.UTMZone = UTMZone;
                pointsStore.UTMNS = UTMNS;
                Point prevPoint = new Point(double.MaxValue, double.MaxValue);
                bool firstPointBool = true;
                pointsStore.SuppressCollectionChangedEvent = true;
                foreach (var rd in SelectedRcdData)
                {
                    List<List<string>> L = rd.Item2;
                    if (L.Count >= 6 && L[0].Count == L[1].Count && L[0].Count == L[2].Count && L[0].Count == L[5].Count)
                    {
                        for (int i = 0; i < L[0].Count; i++)
                        {
                            // MaxVerticalError is in metres and the log is in millimetres, so
                            // 0.025 m allows readings of 25 mm or less.
                            if (Convert.ToDouble(L[5][i]) <= (1000d * MaxVerticalError)) // GPS reported accuracy within maximum accuracy to use - REMEMBER -- RCD is in mm!!!
                            {
                                // The zone comes from the first pass, and the hemisphere argument
                                // is passed as an empty string.
                                Point p = CoordsConvert.ConvertLlToUtm(new Point(Convert.ToDouble(L[0][i]), Convert.ToDouble(L[1][i])), UTMZone, "");
                                if (firstPointBool)
                                {
                                    pointsStore.AddPoint(new CommonLib.HelperCode.XYZPoint(p.X, p.Y, Convert.ToDouble(L[2][i]))); // This is RCD data, all in meters, (SurveyPoint data would be in feet)
                                    prevPoint = p;
                                    firstPointBool = false;
                                }
                                else
                                {
                                    // Compares squared distance against 9 to avoid a square root,
                                    // so a point is kept only if it is at least 3 m from the last
                                    // kept point. This spacing continues across logs, because
                                    // prevPoint is not reset between them.
                                    var distance = GeoCalcs.DistanceSquared(p, prevPoint);
                                    if (distance >= 9) // Point separation of 3 meters or more
                                    {
                                        pointsStore.AddPoint(new CommonLib.HelperCode.XYZPoint(p.X, p.Y, Convert.ToDouble(L[2][i]))); // This is RCD data, all in meters, (SurveyPoint data would be in feet)
                                        prevPoint = p;
                                    }
                                }
                            }
                        }
                    }
                }
                pointsStore.SuppressCollectionChangedEvent = false;
                if (pointsStore.NumberOfPoints == 0)
                {
                    MessageBox.Show("There were no points in this log that had an elevation error of less than " + Units.Meters2ChosenWaterDepthUnits(MaxVerticalError).ToString() + Units.CurrentWaterDepthUnitAbbreviation() + ". You can try altering the maximum allowable vertical error, but take care, because low grade data may ensue...", ":-(", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
            }
            // For RCD data, OriginalPoints holds points already filtered by accuracy and spacing.
            OriginalPoints = pointsStore.Points.ToArray();
            Points = pointsStore; // Filtered by vertical error in allowed units
        }
    }
}
