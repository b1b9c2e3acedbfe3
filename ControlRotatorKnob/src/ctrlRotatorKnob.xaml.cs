/*
 * Draws a round dial on a canvas and lets the user turn it by dragging with the mouse. Every
 * dependency property shares one change callback, so any change of a setting or of Value clears
 * the canvas and redraws it. valueToAngle maps values linearly onto screen angles, with one full
 * turn from Minimum to Maximum starting at TranslationAngle. rotateTo inverts that mapping from
 * the mouse position. Mouse capture on the canvas keeps move events coming while the button is
 * held, and MouseRotationStopped fires on release.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ControlRotatorKnob
{
    /// <summary>
    /// A round dial: a background disc with tick marks around it and a knob whose handle bar
    /// points at the Value. Dragging with the left mouse button turns the knob.
    /// </summary>
    public partial class ctrlRotatorKnob : UserControl
    {
        /// <summary>
        /// Binds two-way by default, so a drag that sets Value also updates a bound source without
        /// naming a binding mode.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(double), typeof(ctrlRotatorKnob),
            new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, onKnobPropertyChanged));
        /// <summary>
        /// Minimum and Maximum span exactly one turn; when they are equal every value points at
        /// TranslationAngle and no ticks are drawn.
        /// </summary>
        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register("Minimum", typeof(double), typeof(ctrlRotatorKnob),
            new UIPropertyMetadata(0d, onKnobPropertyChanged));
        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register("Maximum", typeof(double), typeof(ctrlRotatorKnob),
            new UIPropertyMetadata(360d, onKnobPropertyChanged));
        /// <summary>
        /// Worked example with the defaults 0..360 and 45: eight ticks are drawn, at 0, 45, …, 315.
        /// </summary>
        public static readonly DependencyProperty TickFrequencyProperty =
            DependencyProperty.Register("TickFrequency", typeof(double), typeof(ctrlRotatorKnob),
            new UIPropertyMetadata(45d, onKnobPropertyChanged));
        public static readonly DependencyProperty TranslationAngleProperty =
            DependencyProperty.Register("TranslationAngle", typeof(double), typeof(ctrlRotatorKnob),
            new UIPropertyMetadata(270d, onKnobPropertyChanged));
        public static readonly DependencyProperty KnobDiameterProperty =
            DependencyProperty.Register("KnobDiameter", typeof(double), typeof(ctrlRotatorKnob),
            new UIPropertyMetadata(80d, onKnobPropertyChanged));
        /// <summary>
        /// The canvas side is the larger of this and KnobDiameter plus one tick length on each
        /// side; ticks start at this disc's edge.
        /// </summary>
        public static readonly DependencyProperty KnobBackgroundDiameterProperty =
            DependencyProperty.Register("KnobBackgroundDiameter", typeof(double), typeof(ctrlRotatorKnob),
            new UIPropertyMetadata(80d, onKnobPropertyChanged));
        /// <summary>
        /// Also insets the handle: the handle bar ends this far inside the knob's radius.
        /// </summary>
        public static readonly DependencyProperty KnobHandleDiameterProperty =
            DependencyProperty.Register("KnobHandleDiameter", typeof(double), typeof(ctrlRotatorKnob),
            new UIPropertyMetadata(5d, onKnobPropertyChanged));
        public static readonly DependencyProperty TickmarkWidthProperty =
            DependencyProperty.Register("TickmarkWidth", typeof(double), typeof(ctrlRotatorKnob),
            new UIPropertyMetadata(2d, onKnobPropertyChanged));
        /// <summary>
        /// Radial length of each tick, drawn outward from the background disc's edge.
        /// </summary>
        public static readonly DependencyProperty TickmarkHeightProperty =
            DependencyProperty.Register("TickmarkHeight", typeof(double), typeof(ctrlRotatorKnob),
            new UIPropertyMetadata(12d, onKnobPropertyChanged));
        public static readonly DependencyProperty HandleBarColorProperty =
            DependencyProperty.Register("HandleBarColor", typeof(Color), typeof(ctrlRotatorKnob),
            new UIPropertyMetadata(Colors.DarkRed, onKnobPropertyChanged));
        /// <summary>
        /// Fills the background disc, ends the knob's gradient and outlines the knob.
        /// </summary>
        public static readonly DependencyProperty KnobBackgroundColorProperty =
            DependencyProperty.Register("KnobBackgroundColor", typeof(Color), typeof(ctrlRotatorKnob),
            new UIPropertyMetadata(Colors.DimGray, onKnobPropertyChanged));
        public static readonly DependencyProperty TickmarkColorProperty =
            DependencyProperty.Register("TickmarkColor", typeof(Color), typeof(ctrlRotatorKnob),
            new UIPropertyMetadata(Colors.DimGray, onKnobPropertyChanged));
        /// <summary>
        /// When set, tick marks are drawn with this brush instead of TickmarkColor.
        /// </summary>
        public static readonly DependencyProperty TickMarkBrushProperty =
            DependencyProperty.Register("TickMarkBrush", typeof(Brush), typeof(ctrlRotatorKnob),
            new UIPropertyMetadata(null, onKnobPropertyChanged));

        /// <summary>
        /// Raised when the mouse button is released after turning the knob.
        /// </summary>
        public event EventHandler MouseRotationStopped;

        /// <summary>
        /// True only while a left-button press holds mouse capture on the canvas; it gates move
        /// handling and the release event.
        /// </summary>
        private bool _isRotating;

        public ctrlRotatorKnob()
        {
            InitializeComponent();
            // Draws once with the default values, since property callbacks fire only when a value
            // changes.
            redraw();
        }

        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public double Minimum
        {
            get { return (double)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public double Maximum
        {
            get { return (double)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        /// <summary>
        /// Value step between two tick marks; zero or less draws none.
        /// </summary>
        public double TickFrequency
        {
            get { return (double)GetValue(TickFrequencyProperty); }
            set { SetValue(TickFrequencyProperty, value); }
        }

        /// <summary>
        /// Screen angle in degrees (clockwise from the right) at which Minimum points. The default
        /// 270 puts Minimum at the top, so 0..360 reads as a bearing.
        /// </summary>
        public double TranslationAngle
        {
            get { return (double)GetValue(TranslationAngleProperty); }
            set { SetValue(TranslationAngleProperty, value); }
        }

        public double KnobDiameter
        {
            get { return (double)GetValue(KnobDiameterProperty); }
            set { SetValue(KnobDiameterProperty, value); }
        }

        public double KnobBackgroundDiameter
        {
            get { return (double)GetValue(KnobBackgroundDiameterProperty); }
            set { SetValue(KnobBackgroundDiameterProperty, value); }
        }

        public double KnobHandleDiameter
        {
            get { return (double)GetValue(KnobHandleDiameterProperty); }
            set { SetValue(KnobHandleDiameterProperty, value); }
        }

        public double TickmarkWidth
        {
            get { return (double)GetValue(TickmarkWidthProperty); }
            set { SetValue(TickmarkWidthProperty, value); }
        }

        public double TickmarkHeight
        {
            get { return (double)GetValue(TickmarkHeightProperty); }
            set { SetValue(TickmarkHeightProperty, value); }
        }

        public Color HandleBarColor
        {
            get { return (Color)GetValue(HandleBarColorProperty); }
            set { SetValue(HandleBarColorProperty, value); }
        }

        public Color KnobBackgroundColor
        {
            get { return (Color)GetValue(KnobBackgroundColorProperty); }
            set { SetValue(KnobBackgroundColorProperty, value); }
        }

        public Color TickmarkColor
        {
            get { return (Color)GetValue(TickmarkColorProperty); }
            set { SetValue(TickmarkColorProperty, value); }
        }

        public Brush TickMarkBrush
        {
            get { return (Brush)GetValue(TickMarkBrushProperty); }
            set { SetValue(TickMarkBrushProperty, value); }
        }

        /// <summary>
        /// Rebuilds every child each time, including on each Value update during a drag.
        /// </summary>
        private static void onKnobPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ctrlRotatorKnob)d).redraw();
        }

        /// <summary>
        /// Screen angle in degrees (clockwise from the right) at which a value points.
        /// </summary>
        private double valueToAngle(double value)
        {
            var range = Maximum - Minimum;
            // Worked example with defaults 0..360 and 270: value 90 gives 270 + 90/360*360 = 360,
            // which points right. An empty range returns TranslationAngle rather than dividing by
            // zero.
            return range == 0 ? TranslationAngle : TranslationAngle + (value - Minimum) / range * 360d;
        }

        /// <summary>
        /// Rebuilds the dial: tick marks outside the background disc, the knob on it and the handle
        /// bar from the centre to the knob's edge.
        /// </summary>
        private void redraw()
        {
            // Skips drawing while the canvas does not exist yet; the constructor redraws after
            // InitializeComponent.
            if (canvasKnob == null)
            {
                return;
            }

            canvasKnob.Children.Clear();
            // Worked example with the defaults 80, 80 and 12: size is 80 + 24 = 104, so the centre
            // is at 52.
            var size = Math.Max(KnobBackgroundDiameter, KnobDiameter) + 2 * TickmarkHeight;
            canvasKnob.Width = size;
            canvasKnob.Height = size;
            var centre = size / 2;
            var backgroundRadius = KnobBackgroundDiameter / 2;
            var knobRadius = KnobDiameter / 2;

            // A set TickMarkBrush wins over TickmarkColor.
            var tickBrush = TickMarkBrush ?? new SolidColorBrush(TickmarkColor);
            // A positive step and range are needed for the loop below to advance and end.
            if (TickFrequency > 0 && Maximum > Minimum)
            {
                // The tick at Maximum is left out because it would fall on Minimum's tick one full
                // turn later.
                for (var v = Minimum; v < Maximum; v += TickFrequency)
                {
                    // Converts degrees to radians for Math.Cos and Math.Sin.
                    var a = valueToAngle(v) * Math.PI / 180;
                    // With defaults each tick runs from radius 40 to 52, which ends at the canvas
                    // edge.
                    canvasKnob.Children.Add(new Line
                    {
                        X1 = centre + backgroundRadius * Math.Cos(a),
                        Y1 = centre + backgroundRadius * Math.Sin(a),
                        X2 = centre + (backgroundRadius + TickmarkHeight) * Math.Cos(a),
                        Y2 = centre + (backgroundRadius + TickmarkHeight) * Math.Sin(a),
                        Stroke = tickBrush,
                        StrokeThickness = TickmarkWidth
                    });
                }
            }

            // Children added later are drawn on top, so the order is ticks, disc, knob, handle bar
            // and handle dot.
            addCircle(centre, backgroundRadius, new SolidColorBrush(KnobBackgroundColor), null);
            // The knob shades from white to the background colour along a 45-degree gradient and
            // is outlined in that colour.
            addCircle(centre, knobRadius, new LinearGradientBrush(Colors.White, KnobBackgroundColor, 45),
                new SolidColorBrush(KnobBackgroundColor));

            var handleBrush = new SolidColorBrush(HandleBarColor);
            var angle = valueToAngle(Value) * Math.PI / 180;
            // With defaults this is 40 - 5 = 35 from the centre.
            var handleRadius = knobRadius - KnobHandleDiameter;
            var handleX = centre + handleRadius * Math.Cos(angle);
            var handleY = centre + handleRadius * Math.Sin(angle);
            canvasKnob.Children.Add(new Line
            {
                X1 = centre,
                Y1 = centre,
                X2 = handleX,
                Y2 = handleY,
                Stroke = handleBrush,
                StrokeThickness = 2
            });
            // The dot is centred on the end of the handle bar.
            var handle = new Ellipse { Width = KnobHandleDiameter, Height = KnobHandleDiameter, Fill = handleBrush };
            Canvas.SetLeft(handle, handleX - KnobHandleDiameter / 2);
            Canvas.SetTop(handle, handleY - KnobHandleDiameter / 2);
            canvasKnob.Children.Add(handle);
        }

        /// <summary>
        /// Places a circle with its centre at (centre, centre), since the canvas is square.
        /// </summary>
        private void addCircle(double centre, double radius, Brush fill, Brush stroke)
        {
            var circle = new Ellipse { Width = 2 * radius, Height = 2 * radius, Fill = fill, Stroke = stroke };
            Canvas.SetLeft(circle, centre - radius);
            Canvas.SetTop(circle, centre - radius);
            canvasKnob.Children.Add(circle);
        }

        /// <summary>
        /// Sets Value from the direction of the mouse seen from the dial's centre.
        /// </summary>
        private void rotateTo(Point position)
        {
            // Relies on the Width that redraw gave the canvas; the same value serves for both
            // axes.
            var centre = canvasKnob.Width / 2;
            var dx = position.X - centre;
            var dy = position.Y - centre;
            // A press exactly on the centre has no direction, so Value stays as it was.
            if (dx == 0 && dy == 0)
            {
                return;
            }

            // Worked example: a mouse straight above the centre gives atan2 -90, and -90 - 270 =
            // -360, which normalises to 0 and so Minimum. A mouse to the right gives -270, which
            // normalises to 90.
            var angle = Math.Atan2(dy, dx) * 180 / Math.PI - TranslationAngle;
            // Folds any angle into [0, 360), so Value stays in [Minimum, Maximum).
            angle = ((angle % 360) + 360) % 360;
            Value = Minimum + angle / 360 * (Maximum - Minimum);
        }

        private void onMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // If capture fails, the press still sets Value once, but no drag follows.
            _isRotating = canvasKnob.CaptureMouse();
            rotateTo(e.GetPosition(canvasKnob));
            // Marks the press handled so it stops routing further.
            e.Handled = true;
        }

        private void onMouseMove(object sender, MouseEventArgs e)
        {
            if (_isRotating)
            {
                rotateTo(e.GetPosition(canvasKnob));
            }
        }

        private void onMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isRotating)
            {
                return;
            }

            _isRotating = false;
            canvasKnob.ReleaseMouseCapture();
            // Fires only for drags that began with a successful capture in this control.
            MouseRotationStopped?.Invoke(this, EventArgs.Empty);
        }
    }
}
