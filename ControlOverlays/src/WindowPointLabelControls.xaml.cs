/*
 * Window that edits a PointLabel, keeping its UTM location and the latitude/longitude boxes in
 * step using the UTM zone and hemisphere given at construction. Edits to easting/northing or
 * latitude/longitude write a new Location, and syncLatLonWithUtm refills all four boxes from it.
 * The label's PropertyChanged subscription moves to each newly assigned label and is removed on
 * close, when the label's values are also cached.
 */
using CommonLib;
using CommonLib.HelperCode;
using ControlOverlays.Models;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Xceed.Wpf.Toolkit;
using static NGettext.Wpf.Translation;

namespace ControlOverlays
{
    /// <summary>
    /// Control overlay for marking a point.
    /// </summary>
    public partial class WindowPointLabelControls : Window
    {
        /// <summary>
        /// Registered under the name "PointLabel", matching the wrapper below; the change callback
        /// moves the PropertyChanged handler from the old label to the new one.
        /// </summary>
        public static readonly DependencyProperty PointProperty = DependencyProperty.Register(
            "PointLabel", typeof(PointLabel), typeof(WindowPointLabelControls),
            new PropertyMetadata(null, (s, e) => ((WindowPointLabelControls)s).onPointLabelChanged(s, e)));

        public PointLabel PointLabel
        {
            get => (PointLabel)GetValue(PointProperty);
            set => SetValue(PointProperty, value);
        }

        /// <summary>
        /// Zone and hemisphere passed to every UTM/lat-lon conversion and to the CSV export.
        /// </summary>
        readonly int _utmZone;
        readonly string _utmNs;


        /// <summary>
        /// Initializes a new instance of the <see cref="WindowPointLabelControls" /> class.
        /// </summary>
        /// <param name="utmZone">The UTM zone for the units system.</param>
        /// <param name="utmNs">Indicates if the units system is in the northern or southern hemisphere.</param>
        public WindowPointLabelControls(int utmZone, string utmNs)
        {
            InitializeComponent();
            _utmZone = utmZone;
            _utmNs = utmNs;
            onPointLabelChanged(null, default);
            Closed += onClosed;
        }

        void onClosed(object sender, EventArgs e)
        {
            CacheUtil.CacheValues(PointLabel);
            Closed -= onClosed;
            // Unhooking stops the label from calling into this window after it has closed.
            PointLabel.PropertyChanged -= pointLabel_PropertyChanged;
        }

        void onPointLabelChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is PointLabel oldPointLabel)
            {
                oldPointLabel.PropertyChanged -= pointLabel_PropertyChanged;
            }


            if (e.NewValue is PointLabel)
            {
                // The boxes are filled from the new label before subscribing, so its location
                // shows at once.
                syncLatLonWithUtm();
                PointLabel.PropertyChanged += pointLabel_PropertyChanged;
            }
        }

        void pointLabel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(PointLabel.Location))
            {
                syncLatLonWithUtm();
            }
        }

        void onClickClose(object sender, RoutedEventArgs args)
        {
            Close();
        }

        void textBoxValue_TextChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Unparsable text is ignored, leaving Value unchanged; parsed input goes through
            // Units.ChosenLengthUnits2Meters before being stored.
            if (double.TryParse((sender as DoubleUpDown).Text, out double value))
            {
                PointLabel.Value = Units.ChosenLengthUnits2Meters(value);
            }
        }

        void onClickCopyToClipboard(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetText(PointLabel.ToCsvString(_utmZone, _utmNs));
                Beeper.Beep(470, 200);
            }
            catch (COMException comex)
            {
                // Clipboard.SetText can throw COMException; the user is told and the exception
                // goes to telemetry.
                System.Windows.MessageBox.Show("Unable to copy to clipboard. Try again?");
                Telemetry.TrackException(comex, true);
            }
        }

        void buttonHelp_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxHelper.ShowResult(
                _("While editing the point label coordinates, only values in these ranges will be accepted:") +
                Environment.NewLine + Environment.NewLine + "Easting: 167,000 to 833,000 (m)" +
                Environment.NewLine + "Northing: 0 to 9,400,000 (m) in the Northern Hemisphere" +
                Environment.NewLine + " and 1,000,000 to 10,000,000 (m) in the Southern Hemisphere.",
                _("Valid coordinate range"),
                MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None, null);
        }

        void userUpdatedUtm(object sender, RoutedEventArgs e)
        {
            // A zero or empty easting or northing leaves Location untouched, so a half-entered
            // pair is not written.
            if (upDownEasting.Value.GetValueOrDefault() != 0 && upDownNorthing.Value.GetValueOrDefault() != 0)
            {
                PointLabel.Location = new Point(upDownEasting.Value.Value, upDownNorthing.Value.Value);
                syncLatLonWithUtm();
            }
        }

        void userUpdatedLatLon(object sender, RoutedEventArgs e)
        {
            if (upDownLatitude.Value is { } lat && upDownLongitude.Value is { } lon)
            {
                // Zero latitude or longitude is treated like a missing value.
                if (lat != 0 && lon != 0)
                {
                    // If the label raises PropertyChanged for Location, pointLabel_PropertyChanged
                    // then refreshes the easting/northing boxes.
                    PointLabel.Location = lat.ConvertLlToUtm(lon, _utmZone, _utmNs);
                }
            }
        }

        void syncLatLonWithUtm()
        {
            // Nothing is written without a label or when either coordinate is zero; a location of
            // (500000, 0) leaves all four boxes as they were.
            if (PointLabel?.Location is { })
            {
                if (PointLabel.Location.X != 0)
                {
                    if (PointLabel.Location.Y != 0)
                    {
                        // The converted point holds longitude in X and latitude in Y.
                        var ll = PointLabel.Location.ConvertUtmToLl(_utmZone, _utmNs);
                        upDownLatitude.Value = ll.Y;
                        upDownLongitude.Value = ll.X;
                        upDownEasting.Value = PointLabel.Location.X;
                        upDownNorthing.Value = PointLabel.Location.Y;
                    }
                }
            }
        }

        void doubleUpDown_Click(object sender, RoutedEventArgs e)
        {
            // Any click or key press in the value box marks the label's value as locked.
            PointLabel.ValueIsLocked = true;
        }

        void doubleUpDown_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            PointLabel.ValueIsLocked = true;
        }
    }
}
