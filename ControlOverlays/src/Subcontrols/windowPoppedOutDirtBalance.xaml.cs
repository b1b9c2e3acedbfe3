/*
 * A WPF window that takes its contour bank data from DataContext and shows one contour set's dirt
 * balance separately from the main view. On load it preselects the set's selected contour in the
 * combo box. Applying the design goes through the bank's editor, and the close event reports how
 * long the window was open to telemetry. A distance converter for the plot maps raw distances to
 * distances along the pavement for the chosen contour.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ControlOverlays.ContoursTool;
using ControlOverlays.ContoursTool.ContourModels;
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using CommonLib;
using ControlOverlays.HelperCode;
using System.Linq;

namespace ControlOverlays.Subcontrols
{
    /// <summary>
    /// Interaction logic for windowPoppedOutDirtBalance.xaml
    /// </summary>
    public partial class windowPoppedOutDirtBalance : Window
    {
        /// <summary>
        /// Set when the instance is created; the Closed handler subtracts it from the current UTC
        /// time to get the open duration.
        /// </summary>
        private DateTime _opened = DateTime.UtcNow;
        public windowPoppedOutDirtBalance()
        {
            InitializeComponent();
            Loaded += windowPoppedOutDirtBalance_Loaded;
            Closed += WindowPoppedOutDirtBalance_Closed;
        }

        private void windowPoppedOutDirtBalance_Loaded(object sender, RoutedEventArgs e)
        {
            // _data is null until a ContourBankData is the DataContext, so the null-conditional
            // chain skips preselection then, and also when no set or contour is selected.
            if (_data?.SelectedContourSet?.SelectedContour is Contour selected)
            {
                comboSelectedContour.SelectedItem = selected;
            }
        }

        private void WindowPoppedOutDirtBalance_Closed(object sender, EventArgs e)
        {
            Telemetry.TrackFeature("Contour", "Close", "Popped dirt", "Popped dirt", DateTime.UtcNow - _opened);
        }

        /// <summary>
        /// Null whenever DataContext is not a ContourBankData.
        /// </summary>
        private ContourBankData _data { get => (DataContext as ContourBankData); }

        /// <summary>
        /// Dereferences _data with no null check, so DataContext must already be a ContourBankData;
        /// it yields null if Editor is some other type.
        /// </summary>
        private ContourBankEditor _editor => _data.Editor as ContourBankEditor;

        public static readonly DependencyProperty ChosenContourProperty =
            DependencyProperty.Register("ChosenContour", typeof(Contour), 
                typeof(windowPoppedOutDirtBalance), new PropertyMetadata(null));
        public Contour ChosenContour
        {
            get
            {
                return (Contour)GetValue(ChosenContourProperty);
            }
            set
            {
                SetValue(ChosenContourProperty, value);
            }
        }

        private void comboSelectedContour_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A contour already chosen is kept; only an empty choice is filled, using the first
            // contour of the selected set, and an empty set leaves it null.
            if (ChosenContour == null)
            {
                var first = _data.SelectedContourSet.Contours.FirstOrDefault();
                if (first != null)
                {
                    this.ChosenContour = first;
                }
            }
        }

        private async void buttonApplyDesign_Click(object sender, RoutedEventArgs e)
        {
            // Telemetry is recorded only after the awaited apply finishes.
            await _editor.ApplyContourDesignAsync(true);
            Telemetry.TrackFeature("Contour", "Preview", "Design", "Popped dirt");
        }

        private double importExportPlot_DistanceConverter(double distance, ControlOverlays.ContoursTool.ContourModels.Contour contour)
        {
            var value = distance;
            // convert into distance along the pavement
            var bank = _data.SelectedContourSet;
            if (bank != null && contour != null)
            {
                // One-sided contours on an uphill bank are first shifted back by twice the left
                // path length, e.g. distance 50 with PathLeft2DLength 10 becomes 30 before
                // conversion; with a null bank or contour the input is returned unchanged.
                if (contour.Direction != Handedness.Both && bank.IsUphill)
                {
                    value -= contour.PathLeft2DLength * 2d;
                }
                value = ContourSweepDistance.Convert(contour, bank.IsUphill, value);
            }
            return value;
        }
    }
}
