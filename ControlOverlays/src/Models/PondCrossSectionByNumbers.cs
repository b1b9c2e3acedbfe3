/*
 * Describes a dam cross-section with a few numbers (bank and channel sizes and grade percentages)
 * and turns them into two outputs: a dotted OxyPlot guide line showing the ideal shape, and the
 * nodes and batter grades of a SweepProfile. Four private computed points, derived from the
 * current property values, feed both outputs, so a property change shows up the next time either
 * is read or rebuilt. updateBasicProfile records whether the dam is a borrow-pit type, and Guides
 * reads that flag, so the guide shape follows the last profile update. A small label type holding
 * a contour elevation, position and angle sits alongside.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using OxyPlot;
using OxyPlot.Series;
using CommonLib.HelperCode;
using System.Windows.Controls;
using MapLib.Design_Tools;
using System.Xml.Serialization;
using System.Windows.Media;
using Xceed.Wpf.Toolkit;
using MapLib.Models;

namespace ControlOverlays.Models
{
    /// <summary>
    /// Grades are percentages (100 times rise over run), and each grade is used as a divisor below,
    /// so every grade must be non-zero. The defaults describe a bank 2 wide and 1 high, and a
    /// channel 5 deep and 4 wide.
    /// </summary>
    public class DamCrossSectionByNumbers : NotifyPropertyChangedRecursive
    {
        private double _channelBatterGradePercentage = 20;
        private double _channelDepth = 5;
        private double _channelWidth = 4;
        private double _middleGrade = 12.5;
        private double _bankHeight = 1;
        private double _bankWidth = 2;
        private double _bankBatterGradePercentage = 50;
        private double _batterFrontGradePercentage = 50;
        private bool _editSweepProfileNodesDirectly;
        private bool _manuallyUpdatedProfile;
        private bool _isBorrowPitDam;


        /// <summary>
        /// This flag and ManuallyUpdatedProfile feed none of the geometry, and unlike the dimension
        /// setters their setters pass no "Guides" name to setValue.
        /// </summary>
        [DataMember]
        public bool EditSweepProfileNodesDirectly
        {
            get
            {
                return this._editSweepProfileNodesDirectly;
            }
            set
            {
                setValue(ref this._editSweepProfileNodesDirectly, value);
            }
        }

        public bool ManuallyUpdatedProfile
        {
            get => _manuallyUpdatedProfile;
            set => setValue(ref _manuallyUpdatedProfile, value);
        }

        /// <summary>
        /// Each dimension setter passes "Guides" as well as its own name to setValue, because the
        /// Guides series is computed from these values.
        /// </summary>
        public double ChannelBatterGradePercentage
        { 
            get => _channelBatterGradePercentage;
            set => setValue( ref _channelBatterGradePercentage, value, nameof(ChannelBatterGradePercentage), "Guides");
        }

        public double ChannelDepth
        {
            get => _channelDepth;
            set => setValue( ref _channelDepth, value, nameof(ChannelDepth), "Guides");
        }

        public double ChannelWidth 
        { 
            get => _channelWidth;
            set => setValue(ref _channelWidth, value, nameof(ChannelWidth), "Guides");
        }


        public double MiddleGradePercentage 
        { 
            get => _middleGrade;
            set => setValue(ref _middleGrade, value, nameof(MiddleGradePercentage), "Guides");
        }

        public double BankHeight 
        {
            get => _bankHeight;
            set => setValue(ref _bankHeight, value, nameof(BankHeight), "Guides");
        }

        public double BankWidth 
        {
            get => _bankWidth;
            set => setValue(ref _bankWidth, value, nameof(BankWidth), "Guides");
        }

        public double BankBatterGradePercentage
        {
            get => _bankBatterGradePercentage;
            set => setValue(ref _bankBatterGradePercentage, value, nameof(BankBatterGradePercentage), "Guides");
        }

        public double BatterFrontGradePercentage
        {
            get => _batterFrontGradePercentage;
            set => setValue(ref _batterFrontGradePercentage, value, nameof(BatterFrontGradePercentage), "Guides");
        }

        /// <summary>
        /// Set only by updateBasicProfile and by the initializer in Clone; it selects which guide
        /// shape is drawn.
        /// </summary>
        public bool IsBorrowPitDam
        {
            get => _isBorrowPitDam;
            private set => setValue(ref _isBorrowPitDam, value, nameof(IsBorrowPitDam), "Guides");
        }

        /// <summary>
        /// Gets plot data that shows what cross section based on the received characteristics should look like.
        /// </summary>
        [XmlIgnore]
        public IEnumerable<Series> Guides
        {
            get
            {
                LineSeries guides = new LineSeries();
                // Finds where the outer batter meets Y=0, going down from the outer bank top at
                // the bank grade: with defaults (-1,1) and 50, X = -1 - 100*1/50 = -3.
                Point outsideBankTop = new Point(_outsideBankTop.X - 100 * _outsideBankTop.Y / BankBatterGradePercentage, 0);

                IEnumerable<Point> data;
                Point insideChannelBottom;

                // The borrow-pit shape runs from ground over the bank, down the middle slope to
                // the channel bed and back up to ground; with defaults it gives
                // (-3,0),(-1,1),(1,1),(49,-5),(53,-5),(78,0).
                if (IsBorrowPitDam)
                {

                    // The channel bed Y is negative, so the subtraction moves X outward: 53 -
                    // 100*(-5)/20 = 78.
                    insideChannelBottom = new Point(_insideChannelBottom.X - 100 * _insideChannelBottom.Y / ChannelBatterGradePercentage, 0);
                    data = new Point[] { outsideBankTop, _outsideBankTop, _insideBankTop, _outsideChannelBottom, _insideChannelBottom, insideChannelBottom };
                    
                }

                else
                {
                    //getting required x of top of Bank
                    var insideBankTop = new Point(_insideBankTop.X - 100 * _insideBankTop.Y / -BankBatterGradePercentage, 0);

                    //getting required x of top of batter
                    outsideBankTop = new Point(_outsideBankTop.X - 100 * _outsideBankTop.Y / BatterFrontGradePercentage, 0);

                    //getting required point data to show guides at proper location
                    data = new Point[] { outsideBankTop, _outsideBankTop, _insideBankTop, insideBankTop };
                }

                // For a plain dam with defaults the points are (-3,0),(-1,1),(1,1),(3,0). The
                // outer side uses BatterFrontGradePercentage, and the inner side negates the bank
                // grade so that X grows: 1 - 100*1/(-50) = 3.
                guides.Points.AddRange(data.Select(pt => new DataPoint(pt.X, pt.Y)));

                guides.LineStyle = LineStyle.Dot;
                guides.Color = OxyColors.Gray;
                guides.Title = "Template";
                guides.TrackerFormatString = "Guide\nX={xWithUnit}\nY={yWithUnit}";
                // Once ItemsSource is set, OxyPlot draws from it rather than from Points, so
                // Points here serves only as input to the conversion.
                guides.ItemsSource = CtrlProfileSweeper.ConvertToCustomDataPoint(guides.Points);
                return new LineSeries[] { guides };
            }
        }

        /// <summary>
        /// The bank is centred on X=0, so the inner top sits at half the width, raised by
        /// BankHeight; defaults give (1,1).
        /// </summary>
        private Point _insideBankTop
        {
            get => new Point(0.5 * BankWidth, BankHeight);
        }

        private Point _outsideChannelBottom
        {
            // The middle slope falls BankHeight+ChannelDepth from the bank top to the channel bed;
            // with defaults that drop of 6 takes 100*6/12.5 = 48, giving (49,-5).
            get => new Point(_insideBankTop.X + 100 * (BankHeight + ChannelDepth) / MiddleGradePercentage, -ChannelDepth);
        }

        private Point _insideChannelBottom
        {
            // The bed extends ChannelWidth further out, giving (53,-5) with defaults.
            get => _outsideChannelBottom + new Vector(ChannelWidth, 0);
        }

        private Point _outsideBankTop
        {
            // Shifting by the full width mirrors the inner top across X=0, giving (-1,1).
            get => _insideBankTop - new Vector(BankWidth, 0);
        }

        internal SweepProfile updateBasicProfile(SweepProfile profile, bool isBorrowPitDam)
        {
            // Cloning a non-empty profile carries its batter settings, other than the cut and fill
            // grades set below, over into the copy. An empty profile starts from a new
            // SweepProfile instead.
            SweepProfile tempProfile = new SweepProfile();

            // in case there are nodes in profile already, we need to save values at those nodes while changing the profile.
            if (profile.Nodes.Count > 0)
                tempProfile = profile.Clone();
            
            // Recorded here so that later reads of Guides draw the shape matching this profile.
            IsBorrowPitDam = isBorrowPitDam;
            tempProfile.Nodes.Clear();

            // The borrow-pit profile has four nodes from the bank tops to the channel bed. The
            // left batter takes the bank grade and the right batter climbs out of the channel at
            // the channel grade, with each cut grade set to the negated fill grade.
            if (isBorrowPitDam)
            {
                tempProfile.Nodes.AddAll(new SweepProfile(new Point[] { _outsideBankTop, _insideBankTop, _outsideChannelBottom, _insideChannelBottom }).Nodes);
                tempProfile.BatterRight.CutGradePercentage = -ChannelBatterGradePercentage;
                tempProfile.BatterRight.FillGradePercentage = ChannelBatterGradePercentage;
                tempProfile.BatterLeft.CutGradePercentage = -BankBatterGradePercentage;
                tempProfile.BatterLeft.FillGradePercentage = BankBatterGradePercentage;
            }

            else
            {
                // The plain dam profile has only the two bank-top nodes. The bank grade moves to
                // the right batter and the front grade to the left, matching the plain guide line.
                tempProfile.Nodes.AddAll(new SweepProfile(new Point[] { _outsideBankTop, _insideBankTop }).Nodes);

                tempProfile.BatterRight.CutGradePercentage = -BankBatterGradePercentage;
                tempProfile.BatterRight.FillGradePercentage = BankBatterGradePercentage;
                tempProfile.BatterLeft.CutGradePercentage = -BatterFrontGradePercentage;
                tempProfile.BatterLeft.FillGradePercentage = BatterFrontGradePercentage;
            }
            
            // The caller's profile is updated in place and also returned, and its user-entered
            // contour distance is cleared.
            profile.Nodes = tempProfile.Nodes;
            profile.BatterLeft = tempProfile.BatterLeft;
            profile.BatterRight = tempProfile.BatterRight;
            profile.UserEnteredContourDistance = null;
            
            // Tag links the profile back to the description that built it.
            profile.Tag = this;            

            return profile;
        }

        public DamCrossSectionByNumbers Clone()
        {
            // IsBorrowPitDam has a private setter but is copied here as well. It is set again on the
            // next updateBasicProfile call.
            return new DamCrossSectionByNumbers() 
            { 
                EditSweepProfileNodesDirectly = EditSweepProfileNodesDirectly,
                ManuallyUpdatedProfile = ManuallyUpdatedProfile,
                ChannelBatterGradePercentage = ChannelBatterGradePercentage,
                ChannelDepth = ChannelDepth,
                ChannelWidth = ChannelWidth,
                MiddleGradePercentage = MiddleGradePercentage,
                BankHeight = BankHeight,
                BankWidth = BankWidth,
                BankBatterGradePercentage = BankBatterGradePercentage,
                BatterFrontGradePercentage = BatterFrontGradePercentage,
                IsBorrowPitDam = IsBorrowPitDam
            };
        }
    }

    /// <summary>
    /// Holds one contour label; ToString shows only the elevation.
    /// </summary>
    public class ContourLabel
    {
        public double Elevation { get; set; }
        public Point LabelPoint { get; set; }
        public double LabelAngle { get; set; }

        public override string ToString()
        {
            return Elevation.ToString();
        }
    }
}
