/*
 * Holds settings and values for fitting a plane along a primary (row) direction and a secondary
 * cross direction, with property-change notification through NotifyPropertyChanged.setValue. The
 * constructor hands each new instance to CacheUtil.RestoreFromCache, and properties marked [Cache]
 * carry default values for that mechanism. Each forced slope is kept twice, as a percent and as a
 * ratio, and each setter rewrites the partner field so the two stay in step.
 * ToStringForActivityLog reads these values back as translated text lines for a log.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using static NGettext.Wpf.Translation;

namespace CommonLib.HelperCode
{
    public class PlaneOfBestFitParameters : NotifyPropertyChanged, ICacheable
    {
        private double _slopeDirection = 0;
        private DirectionalBestFitMethods _primaryBestFitMethod = DirectionalBestFitMethods.AutoFit;
        private DirectionalBestFitMethods _secondaryBestFitMethod = DirectionalBestFitMethods.AutoFit;
        private double _primaryForcedPercentSlope = 0;
        private double _primaryForcedSlopeRatio = 0;
        private double _secondaryForcedPercentSlope = 0;
        private double _secondaryForcedSlopeRatio = 0;
        private bool _limitPrimarySlope = false;
        private bool _limitSecondarySlope = false;
        private double _primaryForcedPercentSlopeMin = 0;
        private double _primaryForcedPercentSlopeMax = 0;
        private double _secondaryForcedPercentSlopeMin = 0;
        private double _secondaryForcedPercentSlopeMax = 0;
        private bool _secondarySlopeCannotExceedPrimarySlope;
        private bool _manuallySetPrimaryDirection = false;
        private double _directionMaximumOfSlope;
        private double _maximumSlope = 0;

        public PlaneOfBestFitParameters()
        {
            // Runs after the field initializers, so any values CacheUtil.RestoreFromCache sets on
            // this instance replace those initial values.
            CacheUtil.RestoreFromCache(this);
        }

        [Cache]
        public double SlopeDirection
        {
            get { return _slopeDirection; }
            // The incoming angle is normalized with AngleCalcs.NormalizeAngle0To360 before it is
            // stored. The name of CrossSlopeDirection is passed as well because that property is
            // computed from this same field.
            set { setValue(ref _slopeDirection, AngleCalcs.NormalizeAngle0To360(value), nameof(SlopeDirection), nameof(CrossSlopeDirection)); }
        }

        /// <summary>
        /// Not stored: each read adds 90 to the stored direction and normalizes the sum, so a
        /// direction of 300 gives 390 before normalizing.
        /// </summary>
        public double CrossSlopeDirection => AngleCalcs.NormalizeAngle0To360(_slopeDirection + 90);

        [Cache(DirectionalBestFitMethods.AutoFit)]
        public DirectionalBestFitMethods PrimaryBestFitMethod
        {
            get { return _primaryBestFitMethod; }
            set { setValue(ref _primaryBestFitMethod, value); }
        }

        [Cache(DirectionalBestFitMethods.AutoFit)]
        public DirectionalBestFitMethods SecondaryBestFitMethod
        {
            get { return _secondaryBestFitMethod; }
            set { setValue(ref _secondaryBestFitMethod, value); }
        }

        // If we fit the data using best fit primary, and then the selection is manually set to left slope (-2)
        // We might still want to report on the slope, primary, and primary heading so we will record these here
        [Cache]
        public double PrimaryForcedPercentSlope
        {
            get { return _primaryForcedPercentSlope; }
            set
            {
                // The ratio is recomputed only when setValue returns true. It is written to the
                // field rather than through PrimaryForcedSlopeRatio, so the ratio setter does not
                // run and convert the value back to percent.
                if (setValue(ref _primaryForcedPercentSlope, value))
                {
                    setValue(ref _primaryForcedSlopeRatio, UnitConversions.Percent2Ratio(value, 4), nameof(PrimaryForcedPercentSlope));
                }
            }
        }
        [Cache]
        public double PrimaryForcedSlopeRatio
        {
            get { return _primaryForcedSlopeRatio; }
            set
            {
                // Mirror of the percent setter: a changed ratio is converted with Ratio2Percent
                // and written straight to the percent field, which avoids a loop between the two
                // setters.
                if (setValue(ref _primaryForcedSlopeRatio, value))
                {
                    setValue(ref _primaryForcedPercentSlope, UnitConversions.Ratio2Percent(_primaryForcedSlopeRatio), nameof(PrimaryForcedSlopeRatio));
                }
            }
        }

        [Cache]
        public double SecondaryForcedPercentSlope
        {
            get { return _secondaryForcedPercentSlope; }
            set
            {
                // Same paired update as the primary slope, applied to the cross-row slope.
                if (setValue(ref _secondaryForcedPercentSlope, value))
                {
                    var ratio = UnitConversions.Percent2Ratio(value, 4);
                    setValue(ref _secondaryForcedSlopeRatio, ratio, nameof(SecondaryForcedPercentSlope));
                }
            }
        }

        [Cache]
        public double SecondaryForcedSlopeRatio
        {
            get { return _secondaryForcedSlopeRatio; }
            set
            {
                if (setValue(ref _secondaryForcedSlopeRatio, value))
                {
                    var percent = UnitConversions.Ratio2Percent(_secondaryForcedSlopeRatio);
                    setValue(ref _secondaryForcedPercentSlope, percent, nameof(SecondaryForcedSlopeRatio));
                }
            }
        }

        [Cache(false)]
        public bool LimitPrimarySlope
        {
            get => _limitPrimarySlope;
            set => setValue(ref _limitPrimarySlope, value);
        }

        [Cache(false)]
        public bool LimitSecondarySlope
        {
            get => _limitSecondarySlope;
            set => setValue(ref _limitSecondarySlope, value);
        }

        [Cache(0)]
        public double PrimaryForcedPercentSlopeMin
        {
            get => _primaryForcedPercentSlopeMin;
            set => setValue(ref _primaryForcedPercentSlopeMin, value);
        }
        [Cache(0)]
        public double PrimaryForcedPercentSlopeMax
        {
            get => _primaryForcedPercentSlopeMax;
            set => setValue(ref _primaryForcedPercentSlopeMax, value);
        }
        [Cache(0)]
        public double SecondaryForcedPercentSlopeMin
        {
            get => _secondaryForcedPercentSlopeMin;
            set => setValue(ref _secondaryForcedPercentSlopeMin, value);
        }

        [Cache(0)]
        public double SecondaryForcedPercentSlopeMax
        {
            get => _secondaryForcedPercentSlopeMax;
            set => setValue(ref _secondaryForcedPercentSlopeMax, value);
        }

        [Cache(true)]
        public bool SecondarySlopeCannotExceedPrimarySlope
        {
            get => _secondarySlopeCannotExceedPrimarySlope;
            set => setValue(ref _secondarySlopeCannotExceedPrimarySlope, value);
        }


        [Cache(false)]
        public bool ManuallySetPrimaryDirection
        {
            get => _manuallySetPrimaryDirection;
            set => setValue(ref _manuallySetPrimaryDirection, value);
        }

        /// <summary>
        /// Excluded from XML and JSON serialization and carries no [Cache] attribute. Its field
        /// starts at 0, not NaN, and the activity log prints the maximum-slope section whenever
        /// this value is not NaN.
        /// </summary>
        [XmlIgnore, JsonIgnore]
        public double DirectionMaximumOfSlope
        {
            get => _directionMaximumOfSlope;
            set => setValue(ref _directionMaximumOfSlope, value);
        }

        [Cache(0d)]
        public double MaximumSlope
        {
            get => _maximumSlope;
            set => setValue(ref _maximumSlope, value);
        }


        /// <summary>
        /// Declared with new, this hides the inherited ToString rather than overriding it. It runs
        /// only when called through a PlaneOfBestFitParameters reference; calls through object or a
        /// base type use the inherited method.
        /// </summary>
        public new string ToString()
        {
            return ToStringForActivityLog();
        }
        /// <summary>
        /// Builds one translated line per item and joins them with Environment.NewLine.
        /// slopeDisplay chooses between percent text and 1/ratio text for both slopes.
        /// </summary>
        public string ToStringForActivityLog(SlopeDisplayTypes slopeDisplay = SlopeDisplayTypes.Percentage)
        {
            var ret = new List<string>();
            ret.Add(_("Direction of primary slope (along row):") + " " + SlopeDirection.ToString("F2") + "° (" + UnitConversions.GetCardinalMark(SlopeDirection) + ")");
            ret.Add(_("Primary Slope Mode:") + " " + (PrimaryBestFitMethod == DirectionalBestFitMethods.AutoFit ? _("Auto-calculate best fit") : _("Manually set")));

            if (slopeDisplay == SlopeDisplayTypes.Percentage)
            {
                // The percent is shown with its sign flipped, so a stored 0.5 prints as -0.500%,
                // while the ratio branch prints an absolute value.
                ret.Add(_("Primary Slope:") + " " + (-PrimaryForcedPercentSlope).ToString("F3") + "%");
            }
            else
            {
                ret.Add(_("Primary Slope:") + " 1/" + Math.Abs(PrimaryForcedSlopeRatio).ToString("F3"));
            }

            // The whole secondary block, including its direction and mode, is left out when the
            // secondary percent is exactly 0.
            if (SecondaryForcedPercentSlope != 0)
            {
                ret.Add(_("Direction of secondary slope (cross row):") + " " + CrossSlopeDirection.ToString("F2") + "° (" + UnitConversions.GetCardinalMark(CrossSlopeDirection) + ")");
                if (slopeDisplay == SlopeDisplayTypes.Percentage)
                {
                    ret.Add(_("Secondary slope:") + " " + Math.Abs(SecondaryForcedPercentSlope).ToString("F3") + "%");
                }
                else
                {
                    // Unlike the other numbers, this ratio is printed with default formatting
                    // rather than F3.
                    ret.Add(_("Secondary slope:") + " 1/" + Math.Abs(SecondaryForcedSlopeRatio));
                }
                ret.Add(_("Secondary Slope Mode:") + " " + (SecondaryBestFitMethod == DirectionalBestFitMethods.AutoFit ? _("Auto-calculate best fit") : _("Manually set")));
            }


            // The empty entry becomes a blank line that sets this block apart. MaximumSlope is
            // printed only if it is not NaN, but the direction lines depend only on
            // DirectionMaximumOfSlope.
            if (!double.IsNaN(DirectionMaximumOfSlope))
            {
                ret.Add("");
                if (!double.IsNaN(MaximumSlope))
                {
                    ret.Add(_("Maximum slope:") + " " + Math.Abs(MaximumSlope).ToString("F3") + "%");
                }
                ret.Add(_("Direction of maximum slope:") + " " + DirectionMaximumOfSlope.ToString("F2") + "° (" + UnitConversions.GetCardinalMark(DirectionMaximumOfSlope) + ")");
                // The sign of the angle difference becomes an explicit + or - prefix before its
                // absolute value. Math.Sign of 0 is not negative, so a zero difference prints as
                // +0.0.
                var angDiff = AngleCalcs.DifferenceBetweenAngles(SlopeDirection, DirectionMaximumOfSlope);
                ret.Add("   " + _("(Primary Slope Direction:") + " " + (Math.Sign(angDiff) < 0 ? "-" : "+") + Math.Abs(angDiff).ToString("F1") + "°)");
            }
            return string.Join(Environment.NewLine, ret);
        }
    }
}
