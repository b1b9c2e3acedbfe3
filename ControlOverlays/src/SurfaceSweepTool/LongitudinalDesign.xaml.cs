/*
 * Lets the user edit the vertical profile of a sweep line through three range tools. The tools are
 * straight-grade interpolation between two chosen points, setting points to a depth relative to
 * the selected surface raster, and shifting points by a constant offset. The SweepLine dependency
 * property hooks the line's PropertyChanged so that each change of its Points re-checks the six
 * from/to combo boxes. Every tool copies Points into a list, rewrites Z values between the chosen
 * indices, and assigns the whole list back to SweepLine.Points.
 */
using CommonLib.HelperCode;
using MapLib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;

namespace ControlOverlays.SurfaceSweepTool
{
    /// <summary>
    /// Interaction logic for LongitudinalDesign.xaml
    /// </summary>
    public partial class LongitudinalDesign : CommonWindows.HelperCode.NotifyableUserControl
    {
        /// <summary>
        /// When the line is replaced, the handler moves from the old line to the new one so the old
        /// line stops driving this control. The new line's combos are synced at once by a simulated
        /// Points change, and Design is re-announced because it derives from SweepLine.
        /// </summary>
        public static readonly DependencyProperty SweepLineProperty =
            DependencyProperty.Register("SweepLine", typeof(SweepLineExtended), typeof(LongitudinalDesign), new PropertyMetadata(null, (s, e) =>
            {
                if (e.OldValue is SweepLineExtended oldLine)
                    oldLine.PropertyChanged -= ((LongitudinalDesign)s).sweepLine_PropertyChanged;
                if (e.NewValue is SweepLineExtended newLine)
                {
                    newLine.PropertyChanged += ((LongitudinalDesign)s).sweepLine_PropertyChanged;
                    ((LongitudinalDesign)s).sweepLine_PropertyChanged(null, new PropertyChangedEventArgs(nameof(SweepLineExtended.Points)));
                }
                ((LongitudinalDesign)s).onPropertyChanged(nameof(Design));
            }));
        public SweepLineExtended SweepLine
        {
            get { return (SweepLineExtended)GetValue(SweepLineProperty); }
            set { SetValue(SweepLineProperty, value); }
        }
        public DrainLine Design => SweepLine?.LongitudinalDesign;
        /// <summary>
        /// Points count at the last sync; a change in it forces the end combos back onto the last
        /// point.
        /// </summary>
        int _lastSeenPointsCount;
        public LongitudinalDesign()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs only for Points changes while a design exists, keeping the range selectors valid
        /// after points are added, removed or rewritten.
        /// </summary>
        private void sweepLine_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(SweepLine.Points) && Design != null)
            {
                ComboBox[] startCombos = new ComboBox[] { comboBoxAlignSlopeFrom, comboBoxSetDepthFrom, comboBoxOffsetDepthFrom };
                ComboBox[] endCombos = new ComboBox[] { comboBoxAlignSlopeTo, comboBoxSetDepthTo, comboBoxOffsetDepthTo };
                // A start combo keeps its choice only if that exact point is still present; a null
                // selection never matches, so it falls back to the first point.
                foreach (var combo in startCombos.Where(c => !SweepLine.Points.Any(p => p == (Point3D?)c.SelectedItem)))
                {
                    combo.SelectedItem = SweepLine.Points.FirstOrDefault();
                }
                bool countChanged = !SweepLine.Points.CountIs(_lastSeenPointsCount);
                // End combos are reset when unselected or when the count changed. For example,
                // going from 5 to 6 points moves each 'to' selection onto the new last point. The
                // index is cleared first, then the last point is selected.
                foreach (var combo in endCombos.Where(c => c.SelectedIndex == -1 | countChanged))
                {
                    combo.SelectedIndex = -1;
                    combo.SelectedItem = SweepLine.Points.LastOrDefault();
                }
                _lastSeenPointsCount = SweepLine.Points.Count();
            }
        }

        /// <summary>
        /// Only writes NaN into the design's LinearSlopePercentage; nothing else is touched here.
        /// </summary>
        private void recalcLinearFit(object sender, RoutedEventArgs e)
        {
            Design.LinearSlopePercentage = double.NaN;
        }

        private void buttonSetContantSlope_Click(object sender, RoutedEventArgs e)
        {
            if (Design.Points != null && Design.Points.CountIsGreaterOrEqualTo(2) &&
                comboBoxAlignSlopeFrom.SelectedIndex != -1 && comboBoxAlignSlopeTo.SelectedIndex != -1)
            {
                // Ordering the two indices lets the user pick the range in either direction.
                int idxFrom = Math.Min(comboBoxAlignSlopeFrom.SelectedIndex, comboBoxAlignSlopeTo.SelectedIndex), idxTo = Math.Max(comboBoxAlignSlopeFrom.SelectedIndex, comboBoxAlignSlopeTo.SelectedIndex);
                List<Point3D> points = SweepLine.Points.ToList();
                double StartElevation = points[idxFrom].Z, EndElevation = points[idxTo].Z;
                //recalc distances
                double linLen = 0;
                // Total plan (2D) length of the range; elevation differences do not count toward
                // it.
                for (int i = idxFrom; i < idxTo; i++)
                {
                    linLen += PolyLineUtils.DistanceBetween2D(points[i], points[i + 1]);
                }
                double cumLen = 0;
                // Each point gets a Z in proportion to its plan distance from the start. With Z
                // going 10 to 4 over segments of 30 then 10, the middle point gets 10 + 30/40 × (4
                // − 10) = 5.5. The loop stops before idxTo, whose Z already equals EndElevation;
                // with equal indices nothing changes.
                for (int i = idxFrom; i < idxTo; i++)
                {
                    points[i] = new Point3D(points[i].X, points[i].Y, StartElevation + cumLen / linLen * (EndElevation - StartElevation));
                    if (i != idxTo)
                         cumLen += PolyLineUtils.DistanceBetween2D(points[i], points[i + 1]);
                }
                SweepLine.Points = points;
            }
        }

        private void buttonSetDepth_Click(object sender, RoutedEventArgs e)
        {
            if (Design.Points != null && Design.Points.CountIsGreaterOrEqualTo(2) &&
                depthSet.Value.HasValue && comboBoxSetDepthFrom.SelectedIndex != -1 && comboBoxSetDepthTo.SelectedIndex != -1)
            {
                List<Point3D> points = SweepLine.Points.ToList();
                // Both indices are clamped to the list bounds, so a range is always limited to
                // existing points.
                int idxFrom = Math.Max(0, Math.Min(comboBoxSetDepthFrom.SelectedIndex, comboBoxSetDepthTo.SelectedIndex));
                int idxTo = Math.Min(points.Count - 1, Math.Max(comboBoxSetDepthFrom.SelectedIndex, comboBoxSetDepthTo.SelectedIndex));
                MapLib.RasterStoreFast r = SweepLine.GetSelectedSurfaceRaster();
                for (int i = idxFrom; i <= idxTo; i++)
                {
                    Point3D p = points[i];
                    // Depth is converted from the chosen length units to meters and added to the
                    // ground elevation. With meters chosen, ground 100 and depth −1.5 give Z 98.5.
                    // Points where the raster has no elevation keep their Z.
                    var elev = r.GetElevation(p.X, p.Y);
                    if (elev.HasValue)
                        points[i] = new Point3D(points[i].X, points[i].Y, elev.Value + Units.ChosenLengthUnits2Meters(depthSet.Value.Value));
                }
                SweepLine.Points = points;
            }
        }

        private void buttonOffsetDepth_Click(object sender, RoutedEventArgs e)
        {
            // A null or zero offset leaves the points untouched.
            if (Design.Points != null && Design.Points.CountIsGreaterOrEqualTo(2) &&
                depthOffset.Value!=0 && depthOffset.Value.HasValue && comboBoxOffsetDepthFrom.SelectedIndex != -1 && comboBoxOffsetDepthTo.SelectedIndex != -1)
            {
                List<Point3D> points = SweepLine.Points.ToList();
                int idxFrom = Math.Max(0, Math.Min(comboBoxOffsetDepthFrom.SelectedIndex, comboBoxOffsetDepthTo.SelectedIndex));
                int idxTo = Math.Min(points.Count - 1, Math.Max(comboBoxOffsetDepthFrom.SelectedIndex, comboBoxOffsetDepthTo.SelectedIndex));
                // Unlike the slope tool, both ends of the range are included, and the offset adds
                // to each point's existing Z.
                for (int i = idxFrom; i <= idxTo; i++)
                {
                    points[i] = new Point3D(points[i].X, points[i].Y, points[i].Z + Units.ChosenLengthUnits2Meters(depthOffset.Value.Value));
                }
                SweepLine.Points = points;
            }
        }
    }
}
