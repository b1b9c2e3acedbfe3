// Stand-in for the Xceed Extended WPF Toolkit DoubleUpDown written for this project: a TextBox with spin buttons, arrow keys and mouse wheel.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Xceed.Wpf.Toolkit
{
    public enum SpinDirection
    {
        Increase,
        Decrease
    }

    /// <summary>
    /// Xceed's SpinEventArgs tells the handler which way the spin went through its Direction; this
    /// one carries nothing, so Spinned handlers here cannot tell Increase from Decrease.
    /// </summary>
    public class SpinEventArgs : RoutedEventArgs
    {
    }

    public class DoubleUpDown : TextBox
    {
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(double?), typeof(DoubleUpDown),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((DoubleUpDown)d).onValueChanged(e)));

        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register(nameof(Minimum), typeof(double?), typeof(DoubleUpDown), new PropertyMetadata(double.MinValue));

        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register(nameof(Maximum), typeof(double?), typeof(DoubleUpDown), new PropertyMetadata(double.MaxValue));

        public static readonly DependencyProperty IncrementProperty =
            DependencyProperty.Register(nameof(Increment), typeof(double?), typeof(DoubleUpDown), new PropertyMetadata(1.0));

        public static readonly DependencyProperty FormatStringProperty =
            DependencyProperty.Register(nameof(FormatString), typeof(string), typeof(DoubleUpDown),
                new PropertyMetadata(string.Empty, (d, e) => ((DoubleUpDown)d).showValue()));

        public static readonly DependencyProperty WatermarkProperty =
            DependencyProperty.Register(nameof(Watermark), typeof(object), typeof(DoubleUpDown), new PropertyMetadata(null));

        public static readonly RoutedEvent ValueChangedEvent =
            EventManager.RegisterRoutedEvent(nameof(ValueChanged), RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<object>), typeof(DoubleUpDown));

        public double? Value
        {
            get => (double?)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public double? Minimum
        {
            get => (double?)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        public double? Maximum
        {
            get => (double?)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        public double? Increment
        {
            get => (double?)GetValue(IncrementProperty);
            set => SetValue(IncrementProperty, value);
        }

        public string FormatString
        {
            get => (string)GetValue(FormatStringProperty);
            set => SetValue(FormatStringProperty, value);
        }

        /// <summary>Kept for the XAML that sets it; this stand-in does not draw it.</summary>
        public object Watermark
        {
            get => GetValue(WatermarkProperty);
            set => SetValue(WatermarkProperty, value);
        }

        public event RoutedPropertyChangedEventHandler<object> ValueChanged
        {
            add => AddHandler(ValueChangedEvent, value);
            remove => RemoveHandler(ValueChangedEvent, value);
        }

        public event EventHandler<SpinEventArgs> Spinned;

        private bool _typing;

        private static readonly ControlTemplate s_template;

        static DoubleUpDown()
        {
            var panel = new FrameworkElementFactory(typeof(DockPanel));
            var buttons = new FrameworkElementFactory(typeof(UniformGrid));
            buttons.SetValue(UniformGrid.ColumnsProperty, 1);
            buttons.SetValue(DockPanel.DockProperty, Dock.Right);
            buttons.AppendChild(spinButton("\u25B2", SpinDirection.Increase));
            buttons.AppendChild(spinButton("\u25BC", SpinDirection.Decrease));
            panel.AppendChild(buttons);
            var host = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost");
            host.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            panel.AppendChild(host);

            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(BorderThicknessProperty));
            border.AppendChild(panel);

            s_template = new ControlTemplate(typeof(DoubleUpDown)) { VisualTree = border };
        }

        private static FrameworkElementFactory spinButton(string glyph, SpinDirection direction)
        {
            var button = new FrameworkElementFactory(typeof(RepeatButton));
            button.SetValue(ContentControl.ContentProperty, glyph);
            button.SetValue(FrameworkElement.TagProperty, direction);
            button.SetValue(UIElement.FocusableProperty, false);
            button.SetValue(Control.FontSizeProperty, 6.0);
            button.SetValue(Control.PaddingProperty, new Thickness(2, 0, 2, 0));
            return button;
        }

        public DoubleUpDown()
        {
            // Set locally: the TextBox theme style would otherwise put its own template in place.
            Template = s_template;
            AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((s, e) =>
            {
                if ((e.OriginalSource as RepeatButton)?.Tag is SpinDirection direction)
                    spin(direction);
            }));
        }

        private void spin(SpinDirection direction)
        {
            if (IsReadOnly || !IsEnabled)
                return;
            Spinned?.Invoke(this, new SpinEventArgs());
            double step = (Increment ?? 1.0) * (direction == SpinDirection.Increase ? 1 : -1);
            double next = (Value ?? 0.0) + step;
            if (Minimum.HasValue && next < Minimum.Value) next = Minimum.Value;
            if (Maximum.HasValue && next > Maximum.Value) next = Maximum.Value;
            Value = next;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                spin(e.Key == Key.Up ? SpinDirection.Increase : SpinDirection.Decrease);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Enter)
                showValue();
            base.OnKeyDown(e);
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            if (!e.Handled && IsKeyboardFocusWithin)
            {
                spin(e.Delta > 0 ? SpinDirection.Increase : SpinDirection.Decrease);
                e.Handled = true;
            }
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            if (_typing) return;
            _typing = true;
            try
            {
                if (string.IsNullOrWhiteSpace(Text))
                    Value = null;
                else if (double.TryParse(Text, NumberStyles.Any, CultureInfo.CurrentCulture, out double typed)
                         && !(Minimum.HasValue && typed < Minimum.Value) && !(Maximum.HasValue && typed > Maximum.Value))
                    Value = typed;
            }
            finally
            {
                _typing = false;
            }
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
            showValue();
        }

        private void onValueChanged(DependencyPropertyChangedEventArgs e)
        {
            if (!_typing)
                showValue();
            RaiseEvent(new RoutedPropertyChangedEventArgs<object>(e.OldValue, e.NewValue, ValueChangedEvent));
        }

        private void showValue()
        {
            if (_typing) return;
            _typing = true;
            try
            {
                Text = Value.HasValue ? Value.Value.ToString(FormatString, CultureInfo.CurrentCulture) : string.Empty;
            }
            finally
            {
                _typing = false;
            }
        }
    }
}
