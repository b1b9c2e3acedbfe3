/*
 * Code-behind for a user control with four OxyPlot charts, for flow, depth, velocity and catchment
 * area, each plotted against distance. When the control loads, it sets each chart's axis titles,
 * tick formatters and tracker tooltips from the user's current unit abbreviations. It also hooks
 * the same mouse handlers onto every chart. Moving the pointer over a chart turns its horizontal
 * position into a distance in meters, publishes it through MarkerDistance, and sets FocusContour
 * from the DataContext. Leaving a chart resets the distance to NaN.
 */
using CommonLib.HelperCode;
using ControlOverlays.ContoursTool.ContourModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ControlOverlays
{
    /// <summary>
    /// Interaction logic for ctrlWaterPlots.xaml
    /// </summary>
    public partial class ctrlWaterPlots : UserControl
    {
        #region Properties
        /// <summary>
        /// Hover distance in meters. NaN, the default, means the pointer is over none of the
        /// charts.
        /// </summary>
        public static readonly DependencyProperty MarkerDistanceProperty =
            DependencyProperty.Register("MarkerDistance", typeof(double), typeof(ctrlWaterPlots),
            new PropertyMetadata(double.NaN));
        public double MarkerDistance
        {
            get { return (double)GetValue(MarkerDistanceProperty); }
            set { SetValue(MarkerDistanceProperty, value); }
        }

        /// <summary>
        /// The Contour last hovered on this control. It is set only from the DataContext and is not
        /// cleared when the mouse leaves.
        /// </summary>
        public static readonly DependencyProperty FocusContourProperty =
            DependencyProperty.Register("FocusContour", typeof(Contour), typeof(ctrlWaterPlots), new PropertyMetadata(null));
        public Contour FocusContour
        {
            get { return (Contour)GetValue(FocusContourProperty); }
            set { SetValue(FocusContourProperty, value); }
        }
        #endregion
        public ctrlWaterPlots()
        {
            
            InitializeComponent();
            // Labels are built on Loaded, so they use the unit choice in effect when the control
            // loads.
            Loaded += ctrlWaterPlots_Loaded;
        }

        private void ctrlWaterPlots_Loaded(object sender, RoutedEventArgs e)
        {
            #region Set Rainfall plot titles
            string lengthUnitAbbr = Units.CurrentLengthUnitAbbreviation();
            // OxyPlot fills {2} with the point's X and {4} with its Y. The doubled braces keep
            // them literal inside the interpolated string, so a point at X 120.4 shows as
            // "Distance: 120" followed by the length abbreviation.
            string rainfallTrackingFormat = "\n" +
                                $"Distance: {{2:0}}{lengthUnitAbbr}\n" +
                                $"Flow: {{4:0}}{Units.CurrentIrrigationVolumeUnitAbbreviation()}/hr";

            rainfallAccumulatedSeries.TrackerFormatString = $"Rainfall{rainfallTrackingFormat}";
            rainfallCapacitySeries.TrackerFormatString = $"Capacity{rainfallTrackingFormat}";

            rainfallXAxis.Title = $"Distance ({lengthUnitAbbr})";

            // OxyPlot calls this formatter for each tick label, and it reads the volume unit on
            // every call. The axis titles above are fixed at load.
            rainfallYAxis.LabelFormatter = (y) => $"{String.Format("{0:0}", y)}" +
                $"{Units.CurrentIrrigationVolumeUnitAbbreviation()}";

            flowYTitle.Text = $"Flow ({Units.CurrentIrrigationVolumeUnitAbbreviation()}/hr)";
            
            // Removing the handler before adding it keeps exactly one handler, even if Loaded
            // fires again.
            flowPlot.MouseMove -= waterPlots_MouseMove;
            flowPlot.MouseMove += waterPlots_MouseMove;

            flowPlot.MouseLeave -= waterPlots_MouseLeave;
            flowPlot.MouseLeave += waterPlots_MouseLeave;
            #endregion

            #region Set Depth plot titles
            string depthTrackingFormat = "\n" +
                     $"Distance: {{2:0}}{lengthUnitAbbr}\n" +
                     $"Elevation: {{4:0.##}}{lengthUnitAbbr}";

            depthBottom.TrackerFormatString = $"Channel bottom{depthTrackingFormat}";
            depthFlow.TrackerFormatString = $"Water level{depthTrackingFormat}";
            depthTop.TrackerFormatString = $"Bank top{depthTrackingFormat}";

            depthXAxis.Title = $"Distance ({lengthUnitAbbr})";

            // Unlike the flow axis, depth ticks keep up to two decimals: 3.456 shows as 3.46, and
            // 4.0 shows as 4.
            depthYAxis.LabelFormatter = (y) => $"{String.Format("{0:0.##}", y)}" +
                $"{Units.CurrentLengthUnitAbbreviation()}";

            depthYTitle.Text = $"Elevation ({lengthUnitAbbr})";

            depthPlot.MouseMove -= waterPlots_MouseMove;
            depthPlot.MouseMove += waterPlots_MouseMove;

            depthPlot.MouseLeave -= waterPlots_MouseLeave;
            depthPlot.MouseLeave += waterPlots_MouseLeave;
            #endregion

            #region Set velocity plot titles
            string velocityTrackingFormat = "\n" +
                     $"Distance: {{2:0}}{lengthUnitAbbr}\n" +
                     $"Flow velocity: {{4:0.##}}{Units.CurrentVelocityUnitAbbreviation()}";

            velocityFlowSeries.TrackerFormatString = $"Velocity{velocityTrackingFormat}";
            velocityErosionSeries.TrackerFormatString = $"Est. erosion velocity{velocityTrackingFormat}";

            velocityXAxis.Title = $"Distance ({lengthUnitAbbr})";

            velocityYAxis.LabelFormatter = (y) => $"{String.Format("{0:0.##}", y)}" +
                $"{Units.CurrentVelocityUnitAbbreviation()}";

            velocityYTitle.Text = $"Velocity ({Units.CurrentVelocityUnitAbbreviation()})";

            velocityPlot.MouseMove -= waterPlots_MouseMove;
            velocityPlot.MouseMove += waterPlots_MouseMove;

            velocityPlot.MouseLeave -= waterPlots_MouseLeave;
            velocityPlot.MouseLeave += waterPlots_MouseLeave;
            #endregion

            #region Set Catchment Area plot titles
            string areaTrackingFormat = "\n" +
                     $"Distance: {{2:0.##}}{lengthUnitAbbr}\n" +
                     $"Area: {{4:0.##}}{Units.CurrentAreaUnitAbbreviation()}";

            areaAccumulatedSeries.TrackerFormatString = $"Catchment{areaTrackingFormat}";
            areaCapacitySeries.TrackerFormatString = $"Capacity{areaTrackingFormat}";

            areaXAxis.Title = $"Distance ({lengthUnitAbbr})";

            areaYAxis.LabelFormatter = (y) => $"{String.Format("{0:0.##}", y)}" +
                $"{Units.CurrentAreaUnitAbbreviation()}";

            areaYTitle.Text = $"Catchment Area ({Units.CurrentAreaUnitAbbreviation()})";

            areaPlot.MouseMove -= waterPlots_MouseMove;
            areaPlot.MouseMove += waterPlots_MouseMove;

            areaPlot.MouseLeave -= waterPlots_MouseLeave;
            areaPlot.MouseLeave += waterPlots_MouseLeave;
            #endregion
        }

        private void waterPlots_MouseMove(object sender, MouseEventArgs e)
        {
            // Only OxyPlot WPF Plot senders are handled; any other sender is ignored.
            var plot = sender as OxyPlot.Wpf.Plot;
            if (plot != null)
            {
                Point pos = e.GetPosition(plot);

                // Hovering any chart makes this control's contour the focus contour, but only when
                // the DataContext is a Contour.
                if (DataContext is Contour contour)
                {
                    FocusContour = contour;
                }

                // Find the x-value on the x-axis based on the position
                double x = 
                    plot.Axes[0].InternalAxis.InverseTransform(pos.X, pos.Y, plot.Axes[1].InternalAxis).X;

                // InverseTransform takes Axes[0] as the horizontal axis and Axes[1] as the
                // vertical one, so the X it returns is in the displayed length units. Converting
                // it stores the marker in meters, whatever unit the axes show.
                MarkerDistance = Units.ChosenLengthUnits2Meters(x);
            }
        }
        private void waterPlots_MouseLeave(object sender, MouseEventArgs e)
        {
            // NaN means no chart is hovered, which matches the property's default.
            MarkerDistance = double.NaN;
        }
    }
}
