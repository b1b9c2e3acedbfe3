/*
 * Holds smoothing options whose setters route values through setValue for change notification.
 * Several setters clamp their input to a fixed range before storing it, and the direction is
 * passed through AngleCalcs.NormalizeAngle0To360. The constructor passes the new instance to
 * CacheUtil.RestoreFromCache, and the properties carry Cache attributes. ToStringForActivityLog
 * writes a localized summary of only the options that apply to the chosen smoothing mode.
 */
using NGettext.Wpf;
using System;
using static NGettext.Wpf.Translation;

namespace CommonLib.HelperCode
{
    public class SmoothingParameters : NotifyPropertyChanged, ICacheable
    {
        public SmoothingParameters()
        {
            CacheUtil.RestoreFromCache(this);
        }

        private double _directionRotationDegrees;
        [Cache(30d, int.MaxValue)]
        public double DirectionRotationDegrees
        {
            get { return _directionRotationDegrees; }
            set { setValue(ref _directionRotationDegrees, AngleCalcs.NormalizeAngle0To360(value)); }
        }

        private bool _useDirectionalSmoothing;
        [Cache(false, int.MaxValue)]
        public bool UseDirectionalSmoothing
        {
            get { return _useDirectionalSmoothing; }
            set { setValue(ref _useDirectionalSmoothing, value); }
        }

        private bool _useMaxSlopeSmooth;
        [Cache(false, int.MaxValue)]
        public bool UseMaxSlopeSmooth
        {
            get { return _useMaxSlopeSmooth; }
            set { setValue(ref _useMaxSlopeSmooth, value); }
        }

        private double _maxSlope;
        [Cache(3, int.MaxValue)]
        public double MaxSlope
        {
            get { return _maxSlope; }
            set { setValue(ref _maxSlope, value); }
        }

        private double _slopeKillerAggression;
        [Cache(1, int.MaxValue)]
        public double SlopeKillerAggression
        {
            get { return _slopeKillerAggression; }
            set
            {
                // Clamps to the range 0 to 1, so 1.5 is stored as 1 and -0.2 as 0. NaN fails both
                // comparisons and is stored unchanged, and the same holds for the other clamped
                // setters.
                if (value < 0)
                    value = 0;

                if (value > 1)
                    value = 1;

                setValue(ref _slopeKillerAggression, value);
            }
        }

        private double _regionSmoothingDistance;
        [Cache(10, int.MaxValue)]
        public double RegionSmoothingDistance
        {
            get { return _regionSmoothingDistance; }
            set
            {
                // Clamps to the range 2 to 100, so 0.5 becomes 2 and 250 becomes 100.
                if (value < 2)
                    value = 2;

                if (value > 100)
                    value = 100;

                setValue(ref _regionSmoothingDistance, value);
            }
        }

        private double _slopeKillerKernelSize;
        [Cache(10, int.MaxValue)]
        public double SlopeKillerKernelSize
        {
            get { return _slopeKillerKernelSize; }
            set
            {
                // Clamps to the range 4 to 100, so 1 becomes 4.
                if (value < 4)
                    value = 4;

                if (value > 100)
                    value = 100;

                setValue(ref _slopeKillerKernelSize, value);
            }
        }

        private double _primarySmoothingStrength;
        [Cache(10, int.MaxValue)]
        public double PrimarySmoothingStrength
        {
            get { return _primarySmoothingStrength; }
            set { setValue(ref _primarySmoothingStrength, value); }
        }

        private double _secondarySmoothingStrength;
        [Cache(10, int.MaxValue)]
        public double SecondarySmoothingStrength
        {
            get { return _secondarySmoothingStrength; }
            set { setValue(ref _secondarySmoothingStrength, value); }
        }

        /// <summary>
        /// The new modifier hides object.ToString instead of overriding it. Only calls made through
        /// a SmoothingParameters-typed reference reach this method; calls through object, and
        /// string formatting, use the inherited version.
        /// </summary>
        public new string ToString()
        {
            return ToStringForActivityLog();
        }

        /// <summary>
        /// Max-slope mode lists only MaxSlope and the kernel size. Otherwise the summary gives the
        /// directional flag, then either the direction with its primary and secondary strengths, or
        /// a single strength line. Every line ends with Environment.NewLine.
        /// </summary>
        public string ToStringForActivityLog()
        {
            string result = string.Empty;

            if (UseMaxSlopeSmooth)
            {
                result = _("Max Slope: {0}", MaxSlope) + Environment.NewLine +
                        _("Kernel Size: {0}", SlopeKillerKernelSize) + Environment.NewLine;
            }
            else
            {
                result = _("Directional Smoothing Enabled: {0}", UseDirectionalSmoothing) + Environment.NewLine;

                if (UseDirectionalSmoothing)
                {
                    result += _("Directional Smoothing direction: {0}", DirectionRotationDegrees) + Environment.NewLine +
                              _("Primary Direction smoothing strength: {0}", PrimarySmoothingStrength) + Environment.NewLine +
                              _("Secondary Direction smoothing strength: {0}", SecondarySmoothingStrength) + Environment.NewLine;
                }
                else
                {
                    result += _("Smoothing strength: {0}", PrimarySmoothingStrength) + Environment.NewLine;
                }
            }

            return result;
        }
    }
}
