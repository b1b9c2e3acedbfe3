/*
 * Describes a channel-and-bank cross-section template through a few grades, heights and widths,
 * and turns them into plot data. GetCrossSectionProfilePoints does the geometry. It places the
 * channel and bank points on a line of the middle grade through the origin. When batters are
 * requested, it also projects both outer ends back onto the prevailing ground line. Guides and
 * Annotations rebuild those points on every read, so reading Guides also refreshes
 * CutFillEstimate. UpdateSweepProfile writes the four inner points and the batter angles into a
 * SweepProfile. Most geometric setters pass Guides and Annotations to setValue alongside their own
 * name.
 */
#region Using Directives

using CommonLib;
using CommonLib.HelperCode;

using MapLib.Design_Tools;

using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Series;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;

#endregion Using Directives

namespace ControlOverlays.ContoursTool.ContourModels
{
    public class ContourProfileByNumbers : NotifyPropertyChanged
    {
        /// <summary>
        /// Shared by all instances and advanced by each construction, including those made by
        /// Clone, so every instance takes the next Id in creation order.
        /// </summary>
        public static int counter = 0;

        public int Id = counter++;

        #region Public Properties

        private bool _editSweepProfileNodesDirectly = false;

        [DataMember]
        public bool EditSweepProfileNodesDirectly { get => _editSweepProfileNodesDirectly; set => setValue(ref _editSweepProfileNodesDirectly, value); }

        /// <summary>
        /// The defaults are a 10% middle grade, bank and channel shelves 0.2 high or deep and 4
        /// wide, and a 2% prevailing slope. GetCrossSectionProfilePoints shows the points these
        /// produce.
        /// </summary>
        private double _middleGrade = 10, _bankHeight = .2, _bankWidth = 4, _channelDepth = .2, _channelWidth = 4, _prevailingGrade = 2;

        /// <summary>
        /// The first colour is used for the existing-slope line and the grade label in Annotations;
        /// the second for the min and max slope range lines.
        /// </summary>
        private readonly OxyColor _prevailingSlopeGuideColor = OxyColors.Green;
        private readonly OxyColor _prevailingSlopeGuideColor2 = OxyColors.LightGreen;

        // Middle of Channel
        public double MiddleGradePercentage { get => _middleGrade; set => setValue(ref _middleGrade, Math.Max(0.001, value), nameof(MiddleGradePercentage), nameof(Guides), nameof(Annotations)); }

        /// <summary>
        /// Bank and channel sizes are clamped to zero or more, so a negative entry is stored as 0.
        /// </summary>
        public double BankHeight { get => _bankHeight; set => setValue(ref _bankHeight, Math.Max(0, value), nameof(BankHeight), nameof(Guides), nameof(Annotations)); }

        public double BankWidth { get => _bankWidth; set => setValue(ref _bankWidth, Math.Max(0, value), nameof(BankWidth), nameof(Guides), nameof(Annotations)); }

        public double ChannelDepth { get => _channelDepth; set => setValue(ref _channelDepth, Math.Max(0, value), nameof(ChannelDepth), nameof(Annotations), nameof(Guides)); }

        public double ChannelWidth { get => _channelWidth; set => setValue(ref _channelWidth, Math.Max(0, value), nameof(ChannelWidth), nameof(Guides), nameof(Annotations)); }

        private double _cutFillEstimate = 0;

        /// <summary>
        /// Assigned by the Guides getter from EstimateCutFillRatio each time Guides is read;
        /// nothing here derives it on get.
        /// </summary>
        public double CutFillEstimate
        {
            get => _cutFillEstimate;
            set => setValue(ref _cutFillEstimate, value);
        }

        // prevailing / original ground slope, no validations
        public double PrevailingGradePercentage { get => _prevailingGrade; set => setValue(ref _prevailingGrade, value, nameof(PrevailingGradePercentage), nameof(Guides), nameof(Annotations)); }

        /// <summary>
        /// Bounds of the nearby slope range drawn by Guides; setting either to NaN leaves that
        /// guide line out. Only Guides is named as dependent, because Annotations shows just
        /// PrevailingGradePercentage.
        /// </summary>
        private double _prevailingSlopeMin = 2, _prevailingSlopeMax = 2;

        public double PrevailingGradeMinPercentage { get => _prevailingSlopeMin; set => setValue(ref _prevailingSlopeMin, value, nameof(PrevailingGradeMinPercentage), nameof(Guides)); }

        public double PrevailingGradeMaxPercentage { get => _prevailingSlopeMax; set => setValue(ref _prevailingSlopeMax, value, nameof(PrevailingGradeMaxPercentage), nameof(Guides)); }

        private bool _manuallyUpdatedProfile = false;

        public bool ManuallyUpdatedProfile { get => _manuallyUpdatedProfile; set => setValue(ref _manuallyUpdatedProfile, value); }

        #endregion Public Properties

        #region Calculated Properties

        /// <summary>
        /// Rebuilt on every read, with series added in this order: max slope, min slope, existing
        /// slope, then the template. Each read also updates CutFillEstimate.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore, Newtonsoft.Json.JsonIgnore]
        public List<Series> Guides
        {
            get
            {
                var ret = new List<Series>();

                //Draw Template Cross Section
                var s = new LineSeries();

                // The six batter-inclusive points are needed: the cut/fill estimate indexes pts[0]
                // to pts[5], and the two outer points lie on the prevailing ground line that the
                // existing-slope guide follows.
                var pts = GetCrossSectionProfilePoints(true);

                CutFillEstimate = EstimateCutFillRatio(pts);

                s.Points.AddRange(pts.Select(pt => new DataPoint(pt.X, pt.Y)));

                s.LineStyle = LineStyle.Dash;
                s.Color = OxyColors.Gray;
                s.Title = "Template";
                s.TrackerFormatString = "Guide\nX={xWithUnit}\nY={yWithUnit}";
                s.ItemsSource = CtrlProfileSweeper.ConvertToCustomDataPoint(s.Points);

                //Draw Existing Natural Ground Profile
                var slope = new LineSeries();

                //Extend 20% beyond each end of the ideal profile line for guidelines
                var leftPos = pts[0];
                var rightPos = pts[pts.Count - 1];
                // Both ends lie on the ground line y = -0.01·PrevailingGrade·x, so pushing each
                // out by 20% of the span keeps the segment on that line. With the defaults, (-10,
                // 0.2) and (10, -0.2) become (-14, 0.28) and (14, -0.28).
                var vector = .2 * (rightPos - leftPos);
                leftPos -= vector;
                rightPos += vector;

                slope.Points.Add(new DataPoint(leftPos.X, leftPos.Y));
                slope.Points.Add(new DataPoint(rightPos.X, rightPos.Y));

                slope.LineStyle = LineStyle.Dash;
                slope.Color = _prevailingSlopeGuideColor;
                slope.Title = "Existing slope";
                slope.TrackerFormatString = "Existing\nX={xWithUnit}\nY={yWithUnit}";
                slope.ItemsSource = CtrlProfileSweeper.ConvertToCustomDataPoint(slope.Points);

                // Length of the extended ground segment, about 28.006 with the defaults; the min
                // and max guides are sized to this same length.
                var lengthAfterVectorChange = (leftPos - rightPos).Length;

                //Search for a max
                var UomString = Units.CurrentLengthUnitAbbreviation();

                if (!double.IsNaN(PrevailingGradeMaxPercentage))
                {
                    var pSlopeMax = .01 * PrevailingGradeMaxPercentage;

                    LineSeries slopeMax = new LineSeries()
                    {
                        Color = _prevailingSlopeGuideColor2,

                        LineStyle = LineStyle.Dash,
                        StrokeThickness = 3,

                        Title = "Slope range",
                        TrackerFormatString = "Max nearby slope\n{1}: {2:0.##}" + UomString + "\n{3}: {4:0.###}" + UomString
                    };

                    // Picks the half-width x so that the segment from (-x, x·p) to (x, -x·p), with
                    // length 2x·√(1+p²), is exactly lengthAfterVectorChange long and centred on
                    // the origin. With p = 0.02 and length 28.006, x ≈ 14.0. The segment falls to
                    // the right, matching the sign of the ground line.
                    var xValue = .5 * lengthAfterVectorChange / Math.Sqrt(1 + pSlopeMax * pSlopeMax);

                    slopeMax.Points.Add(new DataPoint(-xValue, xValue * pSlopeMax));
                    slopeMax.Points.Add(new DataPoint(xValue, -xValue * pSlopeMax));
                    ret.Add(slopeMax);
                }

                //Search for a min
                if (!double.IsNaN(PrevailingGradeMinPercentage))
                {
                    var pSlopeMin = .01 * PrevailingGradeMinPercentage;
                    // Built the same way as the max guide but without a Title, so only the max
                    // line carries the "Slope range" label.
                    LineSeries slopeMin = new LineSeries()
                    {
                        Color = _prevailingSlopeGuideColor2,
                        LineStyle = LineStyle.Dash,
                        StrokeThickness = 3,

                        TrackerFormatString = "Min nearby slope\n{1}: {2:0.##}" + UomString + "\n{3}: {4:0.###}" + UomString
                    };

                    var xValue = .5 * lengthAfterVectorChange / Math.Sqrt(1 + pSlopeMin * pSlopeMin);

                    slopeMin.Points.Add(new DataPoint(-xValue, xValue * pSlopeMin));
                    slopeMin.Points.Add(new DataPoint(xValue, -xValue * pSlopeMin));

                    ret.Add(slopeMin);
                }

                // The existing slope and the template are added after the range guides, so they
                // sit later in the series list.
                ret.Add(slope);

                ret.Add(s);

                return ret;
            }
        }

        /// <summary>
        /// Copies the channel, bank, middle and batter settings plus ManuallyUpdatedProfile into a
        /// new instance with a new Id. The prevailing grade values, EditSweepProfileNodesDirectly
        /// and CutFillEstimate are not copied, so they keep the new instance's defaults.
        /// </summary>
        public ContourProfileByNumbers Clone() => new ContourProfileByNumbers()
        {
            ManuallyUpdatedProfile = ManuallyUpdatedProfile,

            ChannelBatterGradePercentage = ChannelBatterGradePercentage,
            ChannelDepth = ChannelDepth,
            ChannelWidth = ChannelWidth,

            MiddleGradePercentage = MiddleGradePercentage,

            BankHeight = BankHeight,
            BankWidth = BankWidth,
            BankBatterGradePercentage = BankBatterGradePercentage,
        };

        /// <summary>
        /// Rebuilt on each read as a single label showing PrevailingGradePercentage, such as "2.00%
        /// ". It sits at the left end of the existing-slope guide, found with the same 20%
        /// extension that Guides uses.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore, Newtonsoft.Json.JsonIgnore]
        public List<Annotation> Annotations
        {
            get
            {
                var pts = GetCrossSectionProfilePoints(true);
                var leftPos = pts[0];
                var rightPos = pts[pts.Count - 1];
                var vector = .2 * (rightPos - leftPos);
                var textPt = leftPos - vector;

                var graphAnnotation = new TextAnnotation()
                {
                    Text = $"{PrevailingGradePercentage:N2}% ",
                    TextColor = _prevailingSlopeGuideColor,
                    StrokeThickness = 0,
                    TextPosition = new DataPoint(textPt.X, textPt.Y),
                    TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Left,
                    TextVerticalAlignment = OxyPlot.VerticalAlignment.Bottom
                };

                return new List<Annotation>()
                {
                    graphAnnotation
                };
            }
        }

        #region Cross Section Profile

        /// <summary>
        /// The channel point and bank point sit on the middle-grade line through the origin, at
        /// heights -ChannelDepth and BankHeight. The channel shelf runs ChannelWidth to the left
        /// and the bank shelf BankWidth to the right. With the defaults this gives (-6, -0.2), (-2,
        /// -0.2), (2, 0.2) and (6, 0.2). With includeBatters, an end point is added on each side
        /// where the batter meets the ground line, giving six points ordered left to right.
        /// </summary>
        public List<Point> GetCrossSectionProfilePoints(bool includeBatters = false)
        {
            // The MiddleGradePercentage setter floors it at 0.001, so the two divisions below
            // never divide by zero. At 10%, the bank run is 0.2 / 0.1 = 2 and the channel run is
            // -2.
            var middleGradePercent = .010 * MiddleGradePercentage;
            var bankRunForGradePercent = BankHeight / middleGradePercent;
            var channelRunForGradePercent = -ChannelDepth / middleGradePercent;
            //Channel and Bank points
            var channelPoint = new Point(channelRunForGradePercent, -ChannelDepth);
            var channelPointLeft = new Point(channelRunForGradePercent - ChannelWidth, -ChannelDepth);

            var bankPoint = new Point(bankRunForGradePercent, BankHeight);
            var bankPointRight = new Point(bankRunForGradePercent + BankWidth, BankHeight);

            //Should only produce points for Guide Lines
            if (!includeBatters)
                return new List<Point>()
                {
                    channelPointLeft,
                    channelPoint,
                    bankPoint,
                    bankPointRight
                };

            // The grades are negated so that positive values give these directions: the channel
            // batter climbs leftward out of the channel, the bank batter falls rightward off the
            // bank, and the ground line y = u·x falls to the right.
            var channelBatterRunForGradePercent = -.01 * ChannelBatterGradePercentage;
            var bankBatterRunForGradePercent = -.01 * BankBatterGradePercentage;

            var uPrevailingGradePercentage = -.01 * PrevailingGradePercentage;

            //Project the channel batter back to the prevailing ground slope
            var xOldChannelLeftPoint = (channelBatterRunForGradePercent * channelPointLeft.X - channelPointLeft.Y) /
                                                   (channelBatterRunForGradePercent - uPrevailingGradePercentage);

            // The expression above solves cb·(x − x₀) + y₀ = u·x for x. With the defaults, (0.6 +
            // 0.2) / (−0.08) = −10, giving (−10, 0.2). If the meeting point lands right of the
            // shelf edge, or the slopes are equal and the lines never meet, the end is placed one
            // unit left of the shelf instead.
            if (xOldChannelLeftPoint > channelPointLeft.X || channelBatterRunForGradePercent == uPrevailingGradePercentage)
                xOldChannelLeftPoint = channelPointLeft.X - 1;

            // Y is read off the ground line, so the end point lies on it even in the fallback
            // case.
            var oldChannelLeftPoint = new Point(xOldChannelLeftPoint, uPrevailingGradePercentage * xOldChannelLeftPoint);

            //Project the bank batter back to the prevailing ground slope
            var xOldBankRightPoint = (bankBatterRunForGradePercent * bankPointRight.X - bankPointRight.Y) /
                                      (bankBatterRunForGradePercent - uPrevailingGradePercentage);

            // Mirror of the channel side: with the defaults, x = (−0.6 − 0.2) / (−0.08) = 10,
            // giving (10, −0.2). A meeting point left of the bank shelf, or parallel slopes, falls
            // back to one unit right of it.
            if (xOldBankRightPoint < bankPointRight.X || bankBatterRunForGradePercent == uPrevailingGradePercentage)
                xOldBankRightPoint = bankPointRight.X + 1;

            var oldBankRightPoint = new Point(xOldBankRightPoint, uPrevailingGradePercentage * xOldBankRightPoint);

            return new List<Point>()
                {
                    oldChannelLeftPoint,
                    channelPointLeft,
                    channelPoint,
                    bankPoint,
                    bankPointRight,
                    oldBankRightPoint
                };
        }

        #endregion Cross Section Profile

        #region Cut Fill Calculation

        /// <summary>
        /// Expects at least six points in the order produced by GetCrossSectionProfilePoints(true).
        /// Each side's value combines its batter end's height difference from the shelf with
        /// horizontal spans to that side's inner point (pts[2] on the left, pts[3] on the right);
        /// the result is left value over right value. With the defaults both sides come to 4.0, so
        /// the ratio is 1. This is plain double division, so a zero right value gives an infinite
        /// or NaN ratio.
        /// </summary>
        public static double EstimateCutFillRatio(List<Point> guidePointsIncludingBatters)
        {
            var pts = guidePointsIncludingBatters;

            var batterLeftProfileArea = (pts[0].Y - pts[1].Y) * (pts[2].X - pts[1].X - pts[0].X) +
                pts[0].Y * (pts[0].X - pts[2].X);

            var batterRightProfileArea = (pts[5].Y - pts[4].Y) * (pts[3].X - pts[4].X - pts[5].X) +
                pts[5].Y * (pts[5].X - pts[3].X);

            return batterLeftProfileArea / batterRightProfileArea;
        }

        #endregion Cut Fill Calculation

        /// <summary>
        /// Both batters default to 10%. The bank batter setter clamps to zero or more, while the
        /// channel batter setter accepts any value, including negatives.
        /// </summary>
        private double _bankBatterGradePercentage = 10, _channelBatterGradePercentage = 10;

        // grade for construction back to project prevailing grade
        public double BankBatterGradePercentage { get => _bankBatterGradePercentage; set => setValue(ref _bankBatterGradePercentage, Math.Max(0, value), nameof(BankBatterGradePercentage), nameof(Guides), nameof(Annotations)); }

        // grade for construction back to project prevailing grade, unlimited
        public double ChannelBatterGradePercentage { get => _channelBatterGradePercentage; set => setValue(ref _channelBatterGradePercentage, value, nameof(ChannelBatterGradePercentage), nameof(Guides), nameof(Annotations)); }

        /// <summary>
        /// Converts geometry profile into sweep profile.
        /// </summary>
        /// <param name="profile">Profile to update</param>
        /// <returns>UpdatedProfile</returns>
        internal SweepProfile UpdateSweepProfile(SweepProfile profile)
        {
            // Only the four inner points become nodes; the batters are expressed as angles
            // instead. The passed profile is changed in place and also returned.
            var pts = GetCrossSectionProfilePoints();
            profile.Nodes = new SweepProfile(pts).Nodes;

            // Converts grade to an angle in degrees: 10% gives atan(0.1) ≈ 5.71°. Fill uses the
            // same angle with the opposite sign.
            profile.BatterLeft.Cut = UnitConversions.Rad2Deg(Math.Atan(.01 * ChannelBatterGradePercentage));
            profile.BatterLeft.Fill = -profile.BatterLeft.Cut;
            profile.BatterRight.Cut = UnitConversions.Rad2Deg(Math.Atan(.01 * BankBatterGradePercentage));
            profile.BatterRight.Fill = -profile.BatterRight.Cut;

            return profile;
        }

        #endregion Calculated Properties
    }
}
