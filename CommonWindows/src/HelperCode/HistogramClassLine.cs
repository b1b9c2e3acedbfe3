/*
 * Draws a draggable class break for a histogram: a 3-pixel transparent Canvas holding a dashed
 * vertical line and a small delete button, placed inside a parent Grid by its left margin.
 * Pressing the mouse records the current Center and the pointer position and captures the mouse.
 * Each later move shifts Center by the pointer's horizontal travel and raises
 * ClassLineChangedEvent. Clicking the delete button raises the same event with NaN. Parent must be
 * a Grid, because the drag handlers and Center cast it to one.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Input;
using CommonLib.HelperCode;

namespace CommonWindows.HelperCode
{
    public class HistogramClassLine : Canvas
    {
        #region EventHandling

        /// <summary>
        /// NaN means the delete button was clicked; any other value comes from a drag move.
        /// </summary>
        public delegate void ClassLineChangedHandler(object sender, double value);

        public event ClassLineChangedHandler ClassLineChangedEvent;

        #endregion EventHandling

        #region private variables

        /// <summary>
        /// Horizontal middle of the line in parent coordinates; it stays 0, with the margin
        /// untouched, until Center is first assigned.
        /// </summary>
        private double _center;
        /// <summary>
        /// Center and pointer position taken at mouse-down; each move is measured from these rather
        /// than from the previous move.
        /// </summary>
        private double _preDragCenter;
        private Point _anchorPoint;
        private bool _dragging = false;
        private Line _classLine = new Line();
        private readonly Button _deleteButton = new Button();

        #endregion private variables

        public HistogramClassLine(double value)
        {
            this.Value = value;
            // A transparent brush, unlike a null background, makes the whole 3-pixel strip
            // hit-testable, so the line can be grabbed anywhere across its width.
            this.Background = new SolidColorBrush(Colors.Transparent);
            this.Width = 3;
            this.VerticalAlignment = VerticalAlignment.Stretch;
            this.HorizontalAlignment = HorizontalAlignment.Left;

            this.SizeChanged += histogramClassLine_SizeChanged;

            this.MouseEnter += histogramClassLine_MouseEnter;
            this.MouseLeave += histogramClassLine_MouseLeave;
            this.MouseDown += histogramClassLine_MouseDown;
            this.MouseUp += histogramClassLine_MouseUp;
            this.MouseMove += histogramClassLine_MouseMove;
            this.Cursor = Cursors.SizeWE;

            //ClassLine
            ClassLine.Stroke = new SolidColorBrush(Colors.Brown);
            ClassLine.StrokeThickness = 1;
            ClassLine.StrokeDashArray = new DoubleCollection() { 2, 2 };
            this.Children.Add(ClassLine);

            //_deleteButton
            var content = new Label()
            {
                Content = "-",
                ToolTip = "Delete this class break",
                Margin = new Thickness(0, 0, 0, 0),
                Padding = new Thickness(0, 0, 0, 0)
            };

            _deleteButton.Content = content;
            _deleteButton.Padding = new Thickness(0);
            _deleteButton.Cursor = Cursors.Arrow;
            _deleteButton.Click += deleteButton_Click;
            _deleteButton.Opacity = 0.5;
            this.Children.Add(_deleteButton);
        }

        private void deleteButton_Click(object sender, RoutedEventArgs e)
        {
            if (ClassLineChangedEvent != null)
            {
                ClassLineChangedEvent.Invoke(this, double.NaN);
            }
        }

        private void histogramClassLine_MouseMove(object sender, MouseEventArgs e)
        {
            if (_dragging)
            {
                Console.WriteLine();
                // Example: pressed at x=100 with Center 40 and now at x=130, so Center is set to
                // 40 + 130 - 100 = 70.
                Center = PreDragCenter + (e.GetPosition(((Grid)Parent))).X - _anchorPoint.X;

                if (ClassLineChangedEvent != null)
                {
                    ClassLineChangedEvent.Invoke(this, Value);
                }
            }
        }

        private void histogramClassLine_MouseUp(object sender, MouseButtonEventArgs e)
        {
            _dragging = false;
            this.ReleaseMouseCapture();
        }

        /// <summary>
        /// Any mouse button starts a drag, because the button is not checked.
        /// </summary>
        private void histogramClassLine_MouseDown(object sender, MouseButtonEventArgs e)
        {
            _dragging = true;
            PreDragCenter = Center;
            _anchorPoint = e.GetPosition((Grid)Parent);
            // Capture keeps MouseMove and MouseUp coming here after the pointer leaves the narrow
            // strip; MouseUp releases it.
            this.CaptureMouse();
        }

        private void histogramClassLine_MouseLeave(object sender, MouseEventArgs e)
        {
            ClassLine.StrokeThickness = 1;
            _deleteButton.Opacity = 0.5;
        }

        private void histogramClassLine_MouseEnter(object sender, MouseEventArgs e)
        {
            ClassLine.StrokeThickness = 3;
            _deleteButton.Opacity = 1;
        }

        private void histogramClassLine_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The line runs the full height at the canvas middle, which is X = 1.5 for the width
            // of 3.
            ClassLine.X1 = ClassLine.X2 = Width / 2;
            ClassLine.Y1 = 0;
            ClassLine.Y2 = ActualHeight;
            // Centres the button on the line so that it straddles the bottom edge. With height 200
            // and a 10×12 button, the left margin is 1.5 - 5 = -3.5, the top margin is 200 - 6 =
            // 194 and the bottom margin is -6.
            _deleteButton.Margin = new Thickness(ActualWidth / 2 - _deleteButton.ActualWidth / 2, ActualHeight - _deleteButton.ActualHeight / 2, ActualHeight / 2 - _deleteButton.ActualWidth / 2, -1 * _deleteButton.ActualHeight / 2);
        }

        public double Value { get; set; }

        public Line ClassLine
        {
            get { return _classLine; }
            set
            {
                if (value != _classLine)
                {
                    _classLine = value;
                }
            }
        }

        public double PreDragCenter
        {
            get { return _preDragCenter; }
            set
            {
                if (value != _preDragCenter)
                {
                    _preDragCenter = value;
                }
            }
        }

        public double Center
        {
            get { return _center; }
            set
            {
                // Out-of-range values are ignored rather than clamped, so the line keeps its last
                // position. In a parent 500 wide, 510 or -2 leave Center unchanged and 499.9 is
                // accepted; without a parent, only negatives are rejected.
                if (value != _center)
                {
                    //clamp value within the actual width of the parent
                    if (Parent != null)
                    {
                        if (value >= 0 && value < ((Grid)Parent).ActualWidth)
                        {
                            _center = value;
                            // The left margin puts the canvas middle on Center: Center 70 with
                            // Width 3 gives 68.5, and the other three sides keep their margins.
                            Margin = new Thickness(_center - Width / 2, Margin.Top, Margin.Right, Margin.Bottom);
                        }
                    }
                    else
                    {
                        if (value >= 0)
                        {
                            _center = value;
                            Margin = new Thickness(_center - Width / 2, Margin.Top, Margin.Right, Margin.Bottom);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Hidden reports true as well as Visible; only Collapsed reports false, and it also
        /// removes the button from layout.
        /// </summary>
        public bool DeleteButtonIsVisible
        {
            get { return _deleteButton.Visibility != Visibility.Collapsed; }
            set
            {
                if (value)
                {
                    _deleteButton.Visibility = Visibility.Visible;
                }
                else
                {
                    _deleteButton.Visibility = Visibility.Collapsed;
                }
            }
        }
    }
}
