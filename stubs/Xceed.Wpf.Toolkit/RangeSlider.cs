// Stand-in for the Xceed Extended WPF Toolkit RangeSlider written for this project: two stacked sliders for the lower and higher value.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace Xceed.Wpf.Toolkit
{
    public class RangeSlider : StackPanel
    {
        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register(nameof(Minimum), typeof(double), typeof(RangeSlider), new PropertyMetadata(0.0));

        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(RangeSlider), new PropertyMetadata(1.0));

        public static readonly DependencyProperty LowerValueProperty =
            DependencyProperty.Register(nameof(LowerValue), typeof(double), typeof(RangeSlider),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty HigherValueProperty =
            DependencyProperty.Register(nameof(HigherValue), typeof(double), typeof(RangeSlider),
                new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public double Minimum
        {
            get => (double)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        public double Maximum
        {
            get => (double)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        public double LowerValue
        {
            get => (double)GetValue(LowerValueProperty);
            set => SetValue(LowerValueProperty, value);
        }

        public double HigherValue
        {
            get => (double)GetValue(HigherValueProperty);
            set => SetValue(HigherValueProperty, value);
        }

        /// <summary>
        /// Nothing here keeps LowerValue at or below HigherValue, since each slider moves freely
        /// over Minimum to Maximum; Xceed's single-track control keeps the lower thumb from passing
        /// the higher one.
        /// </summary>
        public RangeSlider()
        {
            Children.Add(slider(LowerValueProperty));
            Children.Add(slider(HigherValueProperty));
        }

        private Slider slider(DependencyProperty valueProperty)
        {
            var s = new Slider();
            s.SetBinding(RangeBase.MinimumProperty, new Binding(nameof(Minimum)) { Source = this });
            s.SetBinding(RangeBase.MaximumProperty, new Binding(nameof(Maximum)) { Source = this });
            s.SetBinding(RangeBase.ValueProperty, new Binding(valueProperty.Name) { Source = this, Mode = BindingMode.TwoWay });
            return s;
        }
    }
}
