/*
 * Control that acts as a source of survey points. It holds a PointsStore in the Points dependency
 * property and records the UTM zone and hemisphere the points belong to. It raises
 * PointsChangedEvent when the store is replaced, and the protected pointsStore_CollectionChanged
 * handler raises the same event. getUtmZone sets the zone from the first batch of
 * longitude/latitude points and checks later batches against it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CommonLib.HelperCode;
using MapLib;

namespace ControlGradeDesign.UserControls
{
    public class DataPointSourceUserControl : UserControl
    {
        /// <summary>
        /// UTM zone of Points. Uset for meters per degree. Use -1 for Lat/Lon points.
        /// </summary>
        public int UTMZone { get; set; } = -1;

        /// <summary>
        /// UTM Northing/Southing (N,S or Y,O) Similar use as UTMZones above.
        /// </summary>
        public string UTMNS { get; set; } = "N";

        /// <summary>
        /// Raised with this control as sender when Points is assigned or when
        /// pointsStore_CollectionChanged runs.
        /// </summary>
        public event EventHandler PointsChangedEvent;

        public DataPointSourceUserControl()
        {
        }


        protected void pointsStore_CollectionChanged(object sender, EventArgs e)
        {
            PointsChangedEvent?.Invoke(this, new EventArgs());
        }

        #region Dependency Properties

        public static readonly DependencyProperty PointsProperty = DependencyProperty.Register(nameof(Points),
            typeof(PointsStore), typeof(DataPointSourceUserControl), new FrameworkPropertyMetadata(null,
                OnPointsPropertyChanged));

        public PointsStore Points
        {
            get => (PointsStore)GetValue(PointsProperty);
            set => SetValue(PointsProperty, value);
        }

        /// <summary>
        /// WPF calls this only when a different PointsStore instance, including null, is assigned.
        /// Setting the same instance again does not call it, so edits inside the store must go
        /// through pointsStore_CollectionChanged to be reported.
        /// </summary>
        public static void OnPointsPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((DataPointSourceUserControl)d).PointsChangedEvent?.Invoke(d, new EventArgs());
        }

        #endregion

        public XYZPoint[] OriginalPoints { get; set; }

        /// <summary>
        /// Averages X as longitude and Y as latitude, and takes the zone from that centre point.
        /// Returns false for a null or empty list, or when a message box has refused the batch.
        /// </summary>
        protected bool getUtmZone(List<Point> llPoints)
        {
            if (llPoints?.Count > 0)
            {
                var avgX = llPoints.Average(p => p.X);
                var avgY = llPoints.Average(p => p.Y);

                // First batch: no valid zone is stored yet, so the zone and hemisphere come from
                // the average point. An average latitude of exactly 0 counts as north.
                if (!CoordsConvert.IsUtmZone(this.UTMZone))
                {
                    UTMZone = CoordsConvert.GetUtmZone(new Point(avgX, avgY));
                    UTMNS = avgY >= 0 ? "N" : "S";
                }
                else
                {
                    var utmZone = CoordsConvert.GetUtmZone(new Point(avgX, avgY));
                    var utmNs = avgY >= 0 ? "N" : "S";

                    // A batch whose average lies in the other hemisphere is refused before the
                    // zone is compared.
                    if (UTMNS != utmNs)
                    {
                        MessageBox.Show(
                            "The data you are attempting to import is in a different hemisphere from that which you already have in this project. That situation is going to cause all sort of headaches at the UN so please deal with this before António Guterres gets all upset.",
                            "Nope. Can't do it.", MessageBoxButton.OK, MessageBoxImage.Error);
                        return false;
                    }

                    // Only a gap of more than one zone is refused. With zone 33 stored, a batch
                    // averaging to zone 32 or 34 passes and 35 fails. The stored zone is not moved
                    // to the batch's zone.
                    if (Math.Abs(this.UTMZone - utmZone) > 1)
                    {
                        MessageBox.Show(
                            "The data you are attempting to import is in a zone at some other place in the galaxy. Luke Skywalker might be OK with it, but he's both better looking and cleverer than me, so please resolve this before proceeding.",
                            "Bah humbug! Can't do it.", MessageBoxButton.OK, MessageBoxImage.Error);
                        return false;
                    }
                }

                return true;
            }

            return false;
        }
    }
}
