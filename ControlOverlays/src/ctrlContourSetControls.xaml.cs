/*
 * Code-behind for a WPF control that edits the ContourSet bound as its DataContext, along with the
 * selected contour's sweep profiles. When a contour set arrives without a start line, a default
 * line is built from the RasterStore envelope, so RasterStore must be set before the DataContext.
 * Button handlers forward work to the selected contour and its SelectedContourByNumbers. The
 * _clearing flag is shared between copying a template and the tab selection handler, so that
 * clearing profiles does not trigger an automatic profile add.
 */
using System;
using CommonLib;
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using ControlOverlays.ContoursTool.ContourModels;
using MapLib;
using MapLib.Design_Tools;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ControlOverlays.ContoursTool;
using System.Collections.ObjectModel;

namespace ControlOverlays {
    /// <summary>
    ///   Interaction logic for ctrlContourSetControls.xaml
    /// </summary>
    public partial class ctrlContourSetControls : NotifyableUserControl {

        /// <summary>
        /// The change callback is empty, so setting RasterStore after the DataContext does not
        /// create a start line.
        /// </summary>
        public static readonly DependencyProperty RasterStoreProperty = DependencyProperty.Register("RasterStore", typeof(RasterStore), typeof(ctrlContourSetControls), new FrameworkPropertyMetadata(null, OnRasterStoreChanged));

        public RasterStore RasterStore {
            get { return (RasterStore)GetValue(RasterStoreProperty); }
            set { SetValue(RasterStoreProperty, value); }
        }

        public static void OnRasterStoreChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {

        }

        public static readonly DependencyProperty IsInPreviewModeProperty = DependencyProperty.Register("IsInPreviewMode", typeof(bool), typeof(ctrlContourSetControls),
                                                                                                        new PropertyMetadata(false, null));

        public bool IsInPreviewMode {
            get { return (bool)GetValue(IsInPreviewModeProperty); }
            set { SetValue(IsInPreviewModeProperty, value); }
        }


        /// <summary>
        /// This is null when the DataContext is not a ContourSet, and handlers that dereference it
        /// directly assume a ContourSet is bound.
        /// </summary>
        private ContourSet _contourSet => DataContext as ContourSet;

        public ctrlContourSetControls() {
            InitializeComponent();
            Loaded += ctrlContourSetControls_Loaded;
            DataContextChanged += ctrlContourSetControls_DataContextChanged;
        }

        private void ctrlContourSetControls_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
            if (DataContext == null) return;

            // An existing start line is kept, and only a missing one is filled in.
            if (_contourSet.StartLine == null) createNewStartLine();
        }

        private void ctrlContourSetControls_Loaded(object sender, RoutedEventArgs e) {
            // Unsubscribing means UniqueId is assigned only on the first load, even if the control
            // is loaded again.
            Loaded -= ctrlContourSetControls_Loaded;
            UniqueId = Guid.NewGuid().ToString();
        }

        private void buttonAddContour_Click(object sender, RoutedEventArgs e) {
            _contourSet.AddContourDistance(_contourSet.SelectedContour);
            // Selects the last contour, which is taken to be the one just added.
            _contourSet.SelectedContour = _contourSet.Contours.Last();
        }

        private void buttonDeleteContour_Click(object sender, RoutedEventArgs e) {
            // The button Tag holds a 1-based contour number, so a Tag of "3" deletes index 2.
            int contourNumber = Convert.ToInt32((sender as Button).Tag);
            _contourSet.DeleteContour(contourNumber - 1);
        }

        private void buttonShowStats_Click(object sender, RoutedEventArgs e) {
            var window = new WindowContourInfo {
                Owner = Window.GetWindow(this)
            };
            window.Show();
        }

        public string UniqueId { get; set; }

        private void createNewStartLine() {
            if (RasterStore == null) return;
            var raster = RasterStore;
            // The line runs diagonally across the middle half of each axis: an envelope at X=0,
            // Y=0, W=100, H=40 gives a center of (50,20) and points (25,10) and (75,30).
            var centerPoint = new Point(raster.Envelope.X + raster.Envelope.Width / 2,
                raster.Envelope.Y + raster.Envelope.Height / 2);

            _contourSet.StartLine = new ObservableCollection<Point> {
                                                                        new Point(centerPoint.X - raster.Envelope.Width / 4, centerPoint.Y - raster.Envelope.Height / 4),
                                                                        new Point(centerPoint.X + raster.Envelope.Width / 4, centerPoint.Y + raster.Envelope.Height / 4)
                                                                    };
        }

        private void buttonResetProfile_Click(object sender, RoutedEventArgs e) {
            // Rebuilds the profile-by-numbers from the selected sweep profile before clearing the
            // manual flag.
            _contourSet.SelectedContour.SelectedContourByNumbers
                .UpdateSweepProfile(_contourSet.SelectedContour.SelectedSweepProfile);

            _contourSet.SelectedContour.SelectedContourByNumbers.ManuallyUpdatedProfile = false;
        }

        private void buttonEditCrossSection_Click(object sender, RoutedEventArgs e) {
            // Closing plot editing clears only EditSweepProfileNodesDirectly, so
            // ManuallyUpdatedProfile stays true until the profile is reset.
            _contourSet.SelectedContour.SelectedContourByNumbers.ManuallyUpdatedProfile = true;
            _contourSet.SelectedContour.SelectedContourByNumbers.EditSweepProfileNodesDirectly = true;
        }

        private void buttonClosePlotEditing_Click(object sender, RoutedEventArgs e) {
            _contourSet.SelectedContour.SelectedContourByNumbers.EditSweepProfileNodesDirectly = false;
        }

        private void addProfileClick(object sender, RoutedEventArgs e) {
            if (_contourSet?.SelectedContour == null) return;

            // The newly added profile becomes the selected one.
            _contourSet.SelectedContour.SelectedSweepProfile = _contourSet.SelectedContour.AddSweepProfile();
        }


        private void profileTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // When only one tab remains and the selected contour has no profiles, a profile is
            // added automatically; addProfileClick itself returns when there is no selected
            // contour.
            if (ProfileTabControl.Items.Count == 1 && _contourSet?.SelectedContour?.SweepLine.Profiles.Any() != true) {
                if (_clearing == false) addProfileClick(null, null);
            }
        }

        private void deleteProfileButton_Click(object sender, RoutedEventArgs e) {
            if ((sender is Button button) && button.DataContext is SweepProfile profile) {
                // Marking the event handled stops the click from bubbling further up the tab
                // header.
                e.Handled = true;
                int index = ProfileTabControl.Items.IndexOf(profile);
                // Deletion is refused while the add tab is selected, or when only two items
                // remain, which keeps one profile beside the add tab.
                if (ProfileTabControl.SelectedItem == addProfileTab || ProfileTabControl.Items.Count == 2) return;
                // Selection moves off the deleted tab first: index 0 moves to 1, and otherwise to
                // the previous tab, so deleting selected index 3 selects 2.
                if (index == ProfileTabControl.SelectedIndex) ProfileTabControl.SelectedIndex = index == 0 ? 1 : index - 1;
                try {
                    _contourSet.SelectedContour.SweepLine.Profiles.Remove(profile);
                } catch (IndexOutOfRangeException ex) {
                    Telemetry.TrackException(ex);
                }
            }
        }

        /// <summary>
        /// Set only while copyTemplate_Click clears profiles, so profileTabControl_SelectionChanged
        /// skips its automatic add.
        /// </summary>
        bool _clearing;
        private void copyTemplate_Click(object sender, RoutedEventArgs e) {
            if (CopyCrossSectionFromComboBox.SelectedItem is Contour contour) {
                if (_contourSet.SelectedContour == contour) return;
                // The new sweep line copies only EndType and Priority from the source, and its
                // profiles are copied below.
                _contourSet.SelectedContour.SweepLine = new SweepLineForContour(null, false) {
                    EndType = contour.SweepLine.EndType,
                    Priority = contour.SweepLine.Priority
                };
                
                _clearing = true;
                _contourSet.SelectedContour.SweepLine.Profiles.Clear();
                _clearing = false;
                foreach (var profile in contour.SweepLine.Profiles) {
                    var newProfile = profile.Clone();
                    // The Tag is cloned separately, so the copy gets its own
                    // ContourProfileByNumbers and edits are not shared with the source contour.
                    newProfile.Tag = (profile.Tag as ContourProfileByNumbers).Clone();
                    _contourSet.SelectedContour.SweepLine.Profiles.Add(newProfile);
                }
                // The first copied profile becomes selected.
                _contourSet.SelectedContour.SelectedSweepProfile = _contourSet.SelectedContour.SweepLine.Profiles.First();
            }
        }

        private void doubleUpDown_Spinned(object sender, Xceed.Wpf.Toolkit.SpinEventArgs e) {
            // Spinner changes and key presses flag the selected profile with IsZoomUpdate.
            _contourSet.SelectedContour.SelectedSweepProfile.IsZoomUpdate = true;
        }

        private void textBox_KeyDown(object sender, KeyEventArgs e) {
            _contourSet.SelectedContour.SelectedSweepProfile.IsZoomUpdate = true;
        }

        private double importExportPlot_DistanceConverter(double originalDistance) {
            // Without a bound contour set, the distance is returned unchanged; with one, a
            // selected contour is required.
            if (_contourSet == null) return originalDistance;
            if (_contourSet == null) throw new ArgumentNullException(nameof(_contourSet));
            if (_contourSet.SelectedContour == null) throw new ArgumentNullException(nameof(_contourSet.SelectedContour));

            //The contours are 2 ways. But in the profile we want them to be 1 way, so we lose our 
            //extra line that will mess things up.
            if (_contourSet.SelectedContour.Direction != Handedness.Both && _contourSet.IsUphill) {
                // Uphill sets with a one-sided direction drop twice the left path length, so 150
                // with PathLeft2DLength 40 becomes 70.
                originalDistance -= _contourSet.SelectedContour.PathLeft2DLength * 2;
            }

            // The adjusted distance is then mapped by ContourSweepDistance.Converter using the
            // whole contour set.
            return Convert.ToDouble(ContourSweepDistance.Converter.Convert(originalDistance, _contourSet));
        }
    }
}
