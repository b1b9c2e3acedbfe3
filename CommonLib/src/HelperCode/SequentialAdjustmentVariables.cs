/*
 * Holds WPF dependency properties that describe a run of directions from a start direction to an
 * end direction, split into a count of steps. Changing the start, end or count recalculates
 * SequentialAdjustmentInterval as the clockwise span divided by count minus one. Toggling
 * PerformSequentialAdjustment raises a plain .NET event for listeners.
 * SequentialAdjustmentCountCurrent and the interval itself are stored values with no change
 * callbacks.
 */
using System;
using System.Windows;

namespace CommonLib.HelperCode
{
    [Serializable]
    public class SequentialAdjustmentVariables : DependencyObject
    {
        /// <summary>
        /// The event is raised from the property-changed callback after the new value is stored, so
        /// handlers that read PerformSequentialAdjustment already see it.
        /// </summary>
        public event EventHandler PerformSequentialAdjustmentChangedEvent;
        public bool PerformSequentialAdjustment
        {
            get { return (bool)GetValue(PerformSequentialAdjustmentProperty); }
            set { SetValue(PerformSequentialAdjustmentProperty, value); }
        }

        /// <summary>
        /// WPF calls the callback only when the effective value actually changes, so setting the
        /// same bool again raises no event.
        /// </summary>
        public static readonly DependencyProperty PerformSequentialAdjustmentProperty =
        DependencyProperty.Register("PerformSequentialAdjustment", typeof(bool), typeof(SequentialAdjustmentVariables),
        new FrameworkPropertyMetadata(false, OnPerformSequentialAdjustmentChanged));

        public static void OnPerformSequentialAdjustmentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((SequentialAdjustmentVariables)d).PerformSequentialAdjustmentChanged();
        }

        public double SequentialAdjustmentStartDirection
        {
            get { return (double)GetValue(SequentialAdjustmentStartDirectionProperty); }
            set { SetValue(SequentialAdjustmentStartDirectionProperty, value); }
        }

        public static readonly DependencyProperty SequentialAdjustmentStartDirectionProperty =
        DependencyProperty.Register("SequentialAdjustmentStartDirection", typeof(double), typeof(SequentialAdjustmentVariables),
        new FrameworkPropertyMetadata(0.0, OnSequentialAdjustmentStartDirectionChanged));

        public static void OnSequentialAdjustmentStartDirectionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((SequentialAdjustmentVariables)d).UpdateSequentialAdjustmentInterval();
        }

        public double SequentialAdjustmentEndDirection
        {
            get { return (double)GetValue(SequentialAdjustmentEndDirectionProperty); }
            set { SetValue(SequentialAdjustmentEndDirectionProperty, value); }
        }

        public static readonly DependencyProperty SequentialAdjustmentEndDirectionProperty =
        DependencyProperty.Register("SequentialAdjustmentEndDirection", typeof(double), typeof(SequentialAdjustmentVariables),
        new FrameworkPropertyMetadata(170.0, OnSequentialAdjustmentEndDirectionChanged));

        public static void OnSequentialAdjustmentEndDirectionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((SequentialAdjustmentVariables)d).UpdateSequentialAdjustmentInterval();
        }

        public int SequentialAdjustmentCount
        {
            get { return (int)GetValue(SequentialAdjustmentCountProperty); }
            set { SetValue(SequentialAdjustmentCountProperty, value); }
        }

        public static readonly DependencyProperty SequentialAdjustmentCountProperty =
        DependencyProperty.Register("SequentialAdjustmentCount", typeof(int), typeof(SequentialAdjustmentVariables),
        new FrameworkPropertyMetadata(18, OnSequentialAdjustmentCountChanged));

        public static void OnSequentialAdjustmentCountChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((SequentialAdjustmentVariables)d).UpdateSequentialAdjustmentInterval();
        }

        public int SequentialAdjustmentCountCurrent
        {
            get { return (int)GetValue(SequentialAdjustmentCountCurrentProperty); }
            set { SetValue(SequentialAdjustmentCountCurrentProperty, value); }
        }

        public static readonly DependencyProperty SequentialAdjustmentCountCurrentProperty =
        DependencyProperty.Register("SequentialAdjustmentCountCurrent", typeof(int), typeof(SequentialAdjustmentVariables), new UIPropertyMetadata(0));

        public double SequentialAdjustmentInterval
        {
            get { return (double)GetValue(SequentialAdjustmentIntervalProperty); }
            set { SetValue(SequentialAdjustmentIntervalProperty, value); }
        }

        /// <summary>
        /// The default of 10.0 matches the other defaults: end 170 minus start 0 is 170, and 170 /
        /// (18 - 1) = 10. Callbacks do not run for defaults, so this value has to be kept
        /// consistent by hand if the other defaults change.
        /// </summary>
        public static readonly DependencyProperty SequentialAdjustmentIntervalProperty =
        DependencyProperty.Register("SequentialAdjustmentInterval", typeof(double), typeof(SequentialAdjustmentVariables), new UIPropertyMetadata(10.0));

        /// <summary>
        /// The division is floating point. With a count of 1 the divisor is zero, so the result
        /// becomes infinity (or NaN for a zero span) rather than an exception. A count of 3 over a
        /// 90-degree clockwise span gives 45.
        /// </summary>
        private void UpdateSequentialAdjustmentInterval()
        {
            SequentialAdjustmentInterval =
                AngleCalcs.DifferenceBetweenAnglesInClockwiseDirection(SequentialAdjustmentStartDirection, SequentialAdjustmentEndDirection) /
                (SequentialAdjustmentCount - 1);
        }

        private void PerformSequentialAdjustmentChanged()
        {
            // With no subscribers the event is null and nothing is raised.
            if (PerformSequentialAdjustmentChangedEvent != null)
            {
                PerformSequentialAdjustmentChangedEvent(this, new EventArgs());
            }
        }
    }
}
