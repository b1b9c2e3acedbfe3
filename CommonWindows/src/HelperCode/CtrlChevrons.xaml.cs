/*
 * A chevron indicator whose Value lights exactly one of five bands and sets the chevron color by
 * how far Value is from zero. Setting Value goes through OnValuePropertyChanged into setColors,
 * which writes the five opacity properties and ChevronColor. Those properties are presumably bound
 * from the XAML. The band edges come from ZeroCutFillRange. Changing ZeroCutFillRange has no
 * callback, so the bands are not recomputed until Value next changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CommonWindows.HelperCode
{
    /// <summary>
    /// Interaction logic for CtrlChevrons.xaml
    /// </summary>
    public partial class CtrlChevrons : UserControl
    {
        public CtrlChevrons()
        {
            InitializeComponent();
        }

        /// <summary>
        /// With the default of 0.2, the on-grade edge is 0.1 and the off-grade edge is 0.2.
        /// </summary>
        public static readonly DependencyProperty ZeroCutFillRangeProperty = DependencyProperty.Register("ZeroCutFillRange", typeof(double), typeof(CtrlChevrons), new PropertyMetadata(0.2));

        public double ZeroCutFillRange
        {
            get { return (double)GetValue(ZeroCutFillRangeProperty); }
            set { SetValue(ZeroCutFillRangeProperty, value); }
        }
        private double _onGradeDistance => ZeroCutFillRange / 2;
        /// <summary>
        /// Half of the range doubled again, so this always equals ZeroCutFillRange itself.
        /// </summary>
        private double _offGradeDistance => _onGradeDistance * 2;

        /// <summary>
        /// Defaults to null, and setColors ignores null, so the chevrons keep whatever state they
        /// last had.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(double?), typeof(CtrlChevrons), new FrameworkPropertyMetadata(null, OnValuePropertyChanged));
        public double? Value
        {
            get { return (double?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }
        public static void OnValuePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((CtrlChevrons)d).setColors((double?)e.NewValue);
        }

        public static readonly DependencyProperty ChevronColorProperty = DependencyProperty.Register("ChevronColor", typeof(Color), typeof(CtrlChevrons), new PropertyMetadata(Colors.Black));
        public Color ChevronColor
        {
            get { return (Color)GetValue(ChevronColorProperty); }
            set { SetValue(ChevronColorProperty, value); }
        }

        public static readonly DependencyProperty ChevronDownDownOpacityProperty = DependencyProperty.Register("ChevronDownDownOpacity", typeof(double), typeof(CtrlChevrons), new PropertyMetadata(0.1));
        public double ChevronDownDownOpacity
        {
            get { return (double)GetValue(ChevronDownDownOpacityProperty); }
            set { SetValue(ChevronDownDownOpacityProperty, value); }
        }

        public static readonly DependencyProperty ChevronDownOpacityProperty = DependencyProperty.Register("ChevronDownOpacity", typeof(double), typeof(CtrlChevrons), new PropertyMetadata(0.1));
        public double ChevronDownOpacity
        {
            get { return (double)GetValue(ChevronDownOpacityProperty); }
            set { SetValue(ChevronDownOpacityProperty, value); }
        }

        public static readonly DependencyProperty ChevronFlatOpacityProperty = DependencyProperty.Register("ChevronFlatOpacity", typeof(double), typeof(CtrlChevrons), new PropertyMetadata(0.1));
        public double ChevronFlatOpacity
        {
            get { return (double)GetValue(ChevronFlatOpacityProperty); }
            set { SetValue(ChevronFlatOpacityProperty, value); }
        }

        public static readonly DependencyProperty ChevronUpOpacityProperty = DependencyProperty.Register("ChevronUpOpacity", typeof(double), typeof(CtrlChevrons), new PropertyMetadata(0.1));
        public double ChevronUpOpacity
        {
            get { return (double)GetValue(ChevronUpOpacityProperty); }
            set { SetValue(ChevronUpOpacityProperty, value); }
        }

        public static readonly DependencyProperty ChevronUpUpOpacityProperty = DependencyProperty.Register("ChevronUpUpOpacity", typeof(double), typeof(CtrlChevrons), new PropertyMetadata(0.1));
        public double ChevronUpUpOpacity
        {
            get { return (double)GetValue(ChevronUpUpOpacityProperty); }
            set { SetValue(ChevronUpUpOpacityProperty, value); }
        }

        /// <summary>
        /// For a nonnegative ZeroCutFillRange, the five conditions split the number line into
        /// disjoint bands. The lit band gets opacity 1 and the others 0.1. Positive values light
        /// the Down chevrons and negative values light the Up ones. With the default 0.2, the value
        /// 0.15 lies above 0.1 and at most 0.2, so ChevronDown is lit and the color is orange. The
        /// value -0.25 is below -0.2, so ChevronUpUp is lit and the color is red.
        /// </summary>
        private void setColors(double? value)
        {
            // Null clears nothing; the previous opacities and color stay as they were.
            if (value == null) { return; }

            // The edges are inclusive toward zero. With the defaults, exactly 0.2 still counts as
            // Down, not DownDown, and exactly 0.1 counts as Flat.
            ChevronDownDownOpacity = (value > _offGradeDistance) ? 1 : 0.1;
            ChevronDownOpacity = ((value > _onGradeDistance) && (value <= _offGradeDistance)) ? 1 : 0.1;
            ChevronUpUpOpacity = (value < -1 * _offGradeDistance) ? 1 : 0.1;
            ChevronUpOpacity = ((value < -1 * _onGradeDistance) && (value >= -1 * _offGradeDistance)) ? 1 : 0.1;
            ChevronFlatOpacity = ((value >= -1 * _onGradeDistance) && (value <= _onGradeDistance)) ? 1 : 0.1;

            // The color uses the absolute value, so the same magnitude on either side gets the
            // same color. The same edges are used as for the bands: green within on-grade, orange
            // up to off-grade, red beyond.
            if (Math.Abs(value.Value) > _onGradeDistance)
            {
                if (Math.Abs(value.Value) > _offGradeDistance)
                {
                    ChevronColor = Colors.Red;
                }
                else
                {
                    ChevronColor = Colors.Orange;
                }
            }
            else
            {
                ChevronColor = Colors.Green;
            }
        }

    }
}
