/*
 * Shows a WPF chart, drawn with OxyPlot, of a sweep line's import/export values against distance,
 * plus a gold vertical line for each sweep profile. Setting SweepLine or InputContour, or the
 * first Loaded event, runs RefreshChartModel. It builds the plot model, axes and two-colour series
 * once, then redraws the points. While a sweep line is set, its recursive property changes redraw
 * either the whole series or only the profile lines. Mouse movement publishes the hovered distance
 * through DirtBalanceMarkerDistance, and axis changes are passed on through XAxisChanged and
 * YAxisChanged.
 */
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using ControlOverlays.ContoursTool.ContourModels;
using Mapper;
using MapLib.Design_Tools;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace ControlOverlays
{
    public partial class ctrlInputExportProfile : UserControl
    {
        /// <summary>
        /// Raised from the x axis's AxisChanged handler, with that axis as sender.
        /// </summary>
        public event EventHandler<AxisChangedEventArgs> XAxisChanged;
        public event EventHandler<AxisChangedEventArgs> YAxisChanged;

        public SweepLine SweepLine
        {
            get { return (SweepLine)GetValue(SweepLineProperty); }
            set { SetValue(SweepLineProperty, value); }
        }

        /// <summary>
        /// Null by default, so nothing is subscribed and the series stays empty until a sweep line
        /// is assigned.
        /// </summary>
        public static readonly DependencyProperty SweepLineProperty =
            DependencyProperty.Register("SweepLine", typeof(SweepLine), typeof(ctrlInputExportProfile), new PropertyMetadata(null, OnSweepProfilePropertyChanged));

        public static void OnSweepProfilePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ctrlInputExportProfile sweep = (ctrlInputExportProfile)d;
            // GetValue already returns the new sweep line here, so the refresh draws the new data
            // before the handlers are moved.
            sweep.RefreshChartModel();

            if (e.NewValue is SweepLine newSweepLine)
                newSweepLine.PropertyChangedRecursive += sweep.sweepLine_PropertyChangedRecursive;
            // Unsubscribing the old line stops a replaced sweep line from still redrawing this
            // control.
            if (e.OldValue is SweepLine oldSweepLine)
                oldSweepLine.PropertyChangedRecursive -= sweep.sweepLine_PropertyChangedRecursive;
        }

        private void sweepLine_PropertyChangedRecursive(object sender, string propertyNames)
        {
            // The match is on substrings, so any reported path containing ImportExportValues
            // triggers a full redraw, which also redraws the profile lines.
            if (propertyNames.Contains(nameof(SweepLine.ImportExportValues)))
            {
                drawProfileLine();
            }
            else if (propertyNames.Contains($".{nameof(SweepProfile.Distance)}"))
            {
                // Because of the leading dot, this branch needs Distance after a dot in the
                // reported names, and it only moves the vertical profile lines without touching
                // the series points.
                drawSweepProfileLines();
            }
        }

        /// <summary>
        /// Takes the raw sample or profile distance and the InputContour and returns the x value to
        /// plot; when null, Units.Meters2ChosenLengthUnits is used instead.
        /// </summary>
        [System.ComponentModel.DefaultValue(null)]
        public Func<double, Contour, double> DistanceConverter { get; set; } = null;

        public double PixelWidth
        {
            get { return (double)GetValue(PixelWidthProperty); }
            set { SetValue(PixelWidthProperty, value); }
        }

        /// <summary>
        /// Half the spacing between samples: with the default 2.0, samples are 4 apart.
        /// </summary>
        public static readonly DependencyProperty PixelWidthProperty =
            DependencyProperty.Register("PixelWidth", typeof(double), typeof(ctrlInputExportProfile), new PropertyMetadata(2.0));


        public PlotModel ProfileModel
        {
            get { return (PlotModel)GetValue(ProfileModelProperty); }
            set { SetValue(ProfileModelProperty, value); }
        }

        /// <summary>
        /// Every assignment also hands the model to the elevationPlot element, so replacing the
        /// model replaces what the chart displays.
        /// </summary>
        public static readonly DependencyProperty ProfileModelProperty =
            DependencyProperty.Register("ProfileModel", typeof(PlotModel), typeof(ctrlInputExportProfile), new UIPropertyMetadata(null, (s,e) => { ((ctrlInputExportProfile)s).elevationPlot.Model = (PlotModel)e.NewValue; }));

        public LineSeries LineSeries
        {
            get { return (LineSeries)GetValue(LineSeriesProperty); }
            set { SetValue(LineSeriesProperty, value); }
        }

        public static readonly DependencyProperty LineSeriesProperty =
            DependencyProperty.Register("LineSeries", typeof(LineSeries), typeof(ctrlInputExportProfile), new UIPropertyMetadata(null));

        public List<Annotation> Annotations
        {
            get { return (List<Annotation>)GetValue(AnnotationsProperty); }
            set { SetValue(AnnotationsProperty, value); }
        }

        /// <summary>
        /// The default list is one instance created at registration.
        /// </summary>
        public static readonly DependencyProperty AnnotationsProperty =
            DependencyProperty.Register("Annotations", typeof(List<Annotation>), typeof(ctrlInputExportProfile), new FrameworkPropertyMetadata(new List<Annotation>(), OnAnnotationsPropertyChanged));

        public static void OnAnnotationsPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ctrlInputExportProfile usc = (ctrlInputExportProfile)d;
            if (usc.ProfileModel != null)
            {
                var oldAnnotations = e.OldValue as List<Annotation> ?? new List<Annotation>();
                var newAnnotations = e.NewValue as List<Annotation> ?? new List<Annotation>();

                // Except compares the two lists, so only annotations that changed membership are
                // touched and ones present in both stay in place.
                var oldExcludeNew = oldAnnotations.Except(newAnnotations);
                var newExcludeOld = newAnnotations.Except(oldAnnotations);

                usc.ProfileModel.Annotations.RemoveAll(oldExcludeNew);
                usc.ProfileModel.Annotations.AddAll(newExcludeOld);

                usc.ProfileModel.ResetAllAxes();
                usc.ProfileModel.InvalidatePlot(false);

                // ZOOMRATE is below 1, so after the reset this zooms out a little around the
                // centre and leaves a margin around the data.
                usc.ProfileModel.ZoomAllAxes(ZOOMRATE);
            }
        }

        public double DirtBalanceMarkerDistance
        {
            get { return (double)GetValue(DirtBalanceMarkerDistanceProperty); }
            set { SetValue(DirtBalanceMarkerDistanceProperty, value); }
        }

        /// <summary>
        /// Stays NaN while the mouse is not over the plot.
        /// </summary>
        public static readonly DependencyProperty DirtBalanceMarkerDistanceProperty =
            DependencyProperty.Register("DirtBalanceMarkerDistance", typeof(double), typeof(ctrlInputExportProfile), new UIPropertyMetadata(Double.NaN));

        public Contour InputContour
        {
            get { return (Contour)GetValue(InputContourProperty); }
            set { SetValue(InputContourProperty, value); }
        }

        public static readonly DependencyProperty InputContourProperty =
            DependencyProperty.Register("InputContour", typeof(Contour), typeof(ctrlInputExportProfile), new PropertyMetadata(null, OnInputContourProperty));

        public static void OnInputContourProperty(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ctrlInputExportProfile)d).RefreshChartModel();
        }

        public Contour FocusContour
        {
            get { return (Contour)GetValue(FocusContourProperty); }
            set { SetValue(FocusContourProperty, value); }
        }

        /// <summary>
        /// Set to InputContour on each mouse move over the plot.
        /// </summary>
        public static readonly DependencyProperty FocusContourProperty =
            DependencyProperty.Register("FocusContour", typeof(Contour), typeof(ctrlInputExportProfile), new PropertyMetadata(null));


        public bool ShowXAxisLabel
        {
            get { return (bool)GetValue(ShowXAxisLabelProperty); }
            set { SetValue(ShowXAxisLabelProperty, value); }
        }

        public static readonly DependencyProperty ShowXAxisLabelProperty =
            DependencyProperty.Register("ShowXAxisLabel", typeof(bool), typeof(ctrlInputExportProfile), new PropertyMetadata(true));


        public bool ShowYAxisLabel
        {
            get { return (bool)GetValue(ShowYAxisLabelProperty); }
            set { SetValue(ShowYAxisLabelProperty, value); }
        }

        public static readonly DependencyProperty ShowYAxisLabelProperty =
            DependencyProperty.Register("ShowYAxisLabel", typeof(bool), typeof(ctrlInputExportProfile), new PropertyMetadata(true));


        public ctrlInputExportProfile()
        {
            InitializeComponent();

            this.Loaded += onLoaded;
        }

        private void onLoaded(object sender, RoutedEventArgs args)
        {
            RefreshChartModel();

            // Removing the handler means only the first Loaded event refreshes; later reloads keep
            // the existing model.
            Loaded -= onLoaded;
        }

        private static readonly double ZOOMRATE = 0.9;

        public void RefreshChartModel()
        {
            // The model is built only once; later calls skip to redrawing the points on the
            // existing series.
            if (ProfileModel == null)
            {
                PlotModel model = new PlotModel()
                {
                    PlotMargins = new OxyThickness(0, 0, 0, 0),
                };

                // The axes sit at the zero crossing with no ticks or axis lines. Their labels look
                // up the unit abbreviation each time they format, so they follow a change of
                // units.
                var yAxis = new LinearAxisWithZoomSync() { PositionAtZeroCrossing = true, TickStyle = TickStyle.None, AxislineStyle = LineStyle.None, LabelFormatter = (y) => y.ToString("N0") + Units.CurrentLengthUnitAbbreviation() };
                var xAxis = new LinearAxisWithZoomSync() { PositionAtZeroCrossing = true, TickStyle = TickStyle.None, AxislineStyle = LineStyle.None, LabelFormatter = (x) => x.ToString("N0") + Units.CurrentLengthUnitAbbreviation(), Position = AxisPosition.Bottom };

                yAxis.AxisChanged += (s, e) => YAxisChanged?.Invoke(s, e);
                xAxis.AxisChanged += (s, e) => XAxisChanged?.Invoke(s, e);

                model.Axes.Add(yAxis);
                model.Axes.Add(xAxis);

                // Limit 0.0 draws points above zero in green and below zero in red. The tracker
                // text uses the OxyPlot placeholders {4} for the y value and {2} for the x value,
                // and its unit abbreviations are fixed when the model is built.
                var line = new TwoColorLineSeries
                {
                    Limit = 0.0,
                    Color = OxyColors.Green,
                    Color2 = OxyColors.Red,
                    TrackerFormatString = "Section\nImport/Export={4:0.##}" + Units.CurrentSolidVolumeUnitAbbreviation() + "/" + Units.CurrentLengthUnitAbbreviation() + "\nDistance={2:0.##}" + Units.CurrentLengthUnitAbbreviation()
                };
                LineSeries = line;
                model.Series.Add(LineSeries);

                model.MouseMove += (s, e) =>
                {
                    FocusContour = InputContour;
                    // InverseTransform turns the screen position into data coordinates, so the
                    // published distance is in the plotted x units.
                    DirtBalanceMarkerDistance = line.InverseTransform(e.Position).X;
                };
                model.MouseLeave += (s, e) =>
                {
                    DirtBalanceMarkerDistance = Double.NaN;
                };

                model.LegendPlacement = LegendPlacement.Outside;
                model.LegendPosition = LegendPosition.BottomRight;

                // Assigning the property runs its callback, which attaches this model to
                // elevationPlot.
                ProfileModel = model;
            }

            drawProfileLine();
        }

        private void drawProfileLine()
        {
            // Points are cleared before the null checks, so a missing sweep line or missing values
            // leaves an empty series.
            LineSeries.Points.Clear();
            if (SweepLine == null || SweepLine.ImportExportValues == null)
                return;

            for (int i = 0; i < SweepLine.ImportExportValues.Length; i++)
            {
                // Samples are spaced two pixel widths apart: with PixelWidth 2 each step is 4, so
                // index 3 gives distance 12 before conversion.
                double twoWidthPixels = PixelWidth * 2;
                double distance = i * twoWidthPixels;
                double convertedDist = DistanceConverter == null ? Units.Meters2ChosenLengthUnits(distance) : DistanceConverter(distance, InputContour);
                // Each total is divided by the converted step length, giving volume per length
                // unit. This matches the tracker text, which shows import/export in volume per
                // length.
                double value = Units.CubicMeters2ChosenVolumeUnits(SweepLine.ImportExportValues[i].Total / Units.Meters2ChosenLengthUnits(twoWidthPixels));
                LineSeries.Points.Add(new DataPoint(convertedDist, value));
            }

            // The profile lines are redrawn with every series rebuild, so they follow the same
            // conversion as the points.
            drawSweepProfileLines();
            ProfileModel.InvalidatePlot(true);
        }

        private void drawSweepProfileLines()
        {
            //Clear old Sweep Profile Annotations
            ProfileModel.Annotations.RemoveAll(ProfileModel.Annotations.Where(p => p.Tag?.ToString() == "PROFILEANNOTATION"));
            // Callers reach this only with a non-null SweepLine: after the null check in
            // drawProfileLine, or from a change event of the subscribed line.
            foreach (SweepProfile profile in SweepLine.Profiles)
            {
                double DataXValue = profile.Distance;
                // Profile distances go to DistanceConverter when it is set and are otherwise converted
                // to the chosen length units.
                double convertedDist = DistanceConverter == null ? Units.Meters2ChosenLengthUnits(DataXValue) : DistanceConverter(DataXValue, InputContour);
                // The tag marks this line as one of the control's own, so the next redraw can find
                // and replace it.
                ProfileModel.Annotations.Add(new LineAnnotation() { X = convertedDist, Type = LineAnnotationType.Vertical, Text = profile.Name, Color = OxyColors.Gold, Tag = "PROFILEANNOTATION" });
            }

            ProfileModel.InvalidatePlot(true);
        }



    }
}
