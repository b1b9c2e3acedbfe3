/*
 * Lists loaded XYZ data sets as (name, PointsStore, RasterStore) triples and publishes the points
 * of the selected rows through the base class's Points and OriginalPoints. Selection changes and
 * changes to MaxVerticalError both rebuild the published store. While UTMZone is -1, the first
 * data set met fixes UTMZone and UTMNS. A later set in another zone stops the rebuild with a
 * message. A single selected set is published as its own store, while several are merged into a
 * new one.
 */
using MapLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ControlGradeDesign.UserControls
{
    /// <summary>
    /// Interaction logic for XyzDataList.xaml
    /// </summary>
    public partial class XyzDataList : DataPointSourceUserControl
    {
        public XyzDataList()
        {
            InitializeComponent();

            // Created here because the selection handler adds to it without a null check.
            SelectedData = new List<Tuple<string, PointsStore, RasterStore>>();

            DataContext = this;
        }

        private void dataGridPointDataItems_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            foreach (Tuple<string, PointsStore, RasterStore> item in e.RemovedItems) if (SelectedData.Contains(item)) SelectedData.Remove(item);
            foreach (Tuple<string, PointsStore, RasterStore> item in e.AddedItems) SelectedData.Add(item);

            convertSelectedDataToPointStore();
        }

        public List<Tuple<string, PointsStore, RasterStore>> Data
        {
            get { return (List<Tuple<string, PointsStore, RasterStore>>)GetValue(DataProperty); }
            set { SetValue(DataProperty, value); }
        }
        public static readonly DependencyProperty DataProperty =
            DependencyProperty.Register("Data", typeof(List<Tuple<string, PointsStore, RasterStore>>), typeof(XyzDataList));

        public List<Tuple<string, PointsStore, RasterStore>> SelectedData { get; set; }

        /// <summary>
        /// Max vertical accuracy for matched points-to-raw GPS accuracy...
        /// </summary>
        public double MaxVerticalError
        {
            get { return (double)GetValue(MaxVerticalErrorProperty); }
            set { SetValue(MaxVerticalErrorProperty, value); }
        }
        public static readonly DependencyProperty MaxVerticalErrorProperty =
            DependencyProperty.Register("MaxVerticalError", typeof(double), typeof(XyzDataList),
                new FrameworkPropertyMetadata(0.025, OnMaxVerticalErrorPropertyChanged));

        public static void OnMaxVerticalErrorPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var xyzDataList = (XyzDataList)d;
            // The rebuild runs at once; the conversion itself does not read MaxVerticalError, so
            // the published points come out the same as before.
            xyzDataList.convertSelectedDataToPointStore();
        }

        private void convertSelectedDataToPointStore()
        {
            PointsStore pointsStore = new PointsStore();
            pointsStore.CollectionChanged += pointsStore_CollectionChanged;
            if (SelectedData.Count > 0)
            {
                // With one row the published store is the loaded object itself, so the
                // CollectionChanged handler attached above stays on the unused new store.
                if (SelectedData.Count == 1) // Take the points store created when loading
                {
                    PointsStore localPoints = SelectedData[0].Item2;
                    if (UTMZone == -1)
                    {
                        UTMZone = localPoints.UTMZone;
                        UTMNS = localPoints.UTMNS;
                    }
                    if (UTMZone != localPoints.UTMZone || UTMNS != localPoints.UTMNS)
                    {
                        MessageBox.Show("The UTM zone of the latest data set does not match existing UTM zone information. Please remedy this before proceeding. You may need to create a new project in order to clear any existing zone settings.");
                        // Returning here leaves Points and OriginalPoints as they were from the
                        // previous selection.
                        return;
                    }
                    pointsStore = localPoints;
                }
                else
                {
                    // Event raising is suppressed while points from every selected set are
                    // appended, and restored once the merge completes.
                    pointsStore.SuppressCollectionChangedEvent = true;
                    foreach (var pl in SelectedData)
                    {
                        PointsStore localPoints = pl.Item2;
                        if (UTMZone == -1)
                        {
                            UTMZone = localPoints.UTMZone;
                            UTMNS = localPoints.UTMNS;
                        }
                        if (UTMZone != localPoints.UTMZone || UTMNS != localPoints.UTMNS)
                        {
                            MessageBox.Show("The UTM zone of the latest data set does not match existing UTM zone information. Please remedy this before proceeding. You may need to create a new project in order to clear any existing zone settings.");
                            // Example: first set in zone 14 fixes UTMZone at 14; a second set in
                            // zone 15 shows this message, and the partly merged store is dropped
                            // unpublished.
                            return;
                        }
                        pointsStore.Points.AddRange(localPoints.Points);
                    }
                    pointsStore.SuppressCollectionChangedEvent = false;
                    // The merged store takes the zone fixed on the control, which every merged set
                    // has just been checked to match.
                    pointsStore.UTMNS = UTMNS;
                    pointsStore.UTMZone = UTMZone;
                }
                if (pointsStore.NumberOfPoints == 0)
                {
                    // The empty store is still published after the message.
                    MessageBox.Show("There were no points in this log...", ":-(", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
            }
            OriginalPoints = pointsStore.Points.ToArray(); // Received these points unfiltered (other than a possible min elevation filter) from file load.
            Points = pointsStore;
        }
    }
}
