/*
 * Draws a draggable vertical dashed marker for one class break over a histogram, with a small
 * delete button at its foot. The constructor builds the line and button and wires the mouse
 * handlers. MouseDown captures the mouse and records the starting Center and cursor position,
 * MouseMove shifts Center by the cursor's travel, and MouseUp releases capture. Dragging and
 * deletion are both reported through ClassLineChangedEvent, where NaN means the break was deleted.
 * The parent is cast to Grid to read positions and limits.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace RasterToVector
{
	public class HistogramClassLine : Canvas
	{
		/// <summary>
		/// Listeners get the line as sender, plus either its Value or NaN when the delete button
		/// was clicked.
		/// </summary>
		public delegate void ClassLineChangedHandler(object sender, double value);
		public event ClassLineChangedHandler ClassLineChangedEvent;

		private double _center;
		private double _preDragCenter;
		private Point anchorPoint;
		private bool dragging = false;
		private Line _classLine = new Line();
		private readonly Button deleteButton = new Button();

		public HistogramClassLine(double value)
		{
			this.Value = value;
			// A transparent background, unlike a null one, lets the whole 3-pixel strip take mouse
			// events instead of only the 1-pixel line.
			this.Background = new SolidColorBrush(Colors.Transparent);
			this.Width = 3;
			this.VerticalAlignment = VerticalAlignment.Stretch;
			this.HorizontalAlignment = HorizontalAlignment.Left;
			this.SizeChanged += new SizeChangedEventHandler(HistogramClassLine_SizeChanged);
			this.MouseEnter += new MouseEventHandler(HistogramClassLine_MouseEnter);
			this.MouseLeave += new MouseEventHandler(HistogramClassLine_MouseLeave);
			this.MouseDown += new MouseButtonEventHandler(HistogramClassLine_MouseDown);
			this.MouseUp += new MouseButtonEventHandler(HistogramClassLine_MouseUp);
			this.MouseMove += new MouseEventHandler(HistogramClassLine_MouseMove);
			this.Cursor = Cursors.SizeWE;
			ClassLine.Stroke = new SolidColorBrush(Colors.Brown);
			ClassLine.StrokeThickness = 1;
			ClassLine.StrokeDashArray = new DoubleCollection() { 2, 2 };
			Children.Add(ClassLine);

			deleteButton.Content = new Label() { Content = "-", ToolTip = "Delete this class break", Margin = new Thickness(0), Padding = new Thickness(0) };
			deleteButton.Padding = new Thickness(0);
			deleteButton.Cursor = Cursors.Arrow;
			deleteButton.Click += new RoutedEventHandler(deleteButton_Click);
			deleteButton.Opacity = .5;
			Children.Add(deleteButton);
		}

		private void deleteButton_Click(object sender, RoutedEventArgs e)
		{
			if (ClassLineChangedEvent != null)
			{
				// NaN tells listeners this break is to be removed rather than moved.
				ClassLineChangedEvent(this, double.NaN);
			}
		}


		private void HistogramClassLine_MouseMove(object sender, MouseEventArgs e)
		{
			if (dragging)
			{
				Console.WriteLine();
				// The offset is measured from the MouseDown position, not from the previous move,
				// so per-move rounding does not build up. For example, PreDragCenter 100, anchor X
				// 250 and cursor X 262 give Center 112. The Center setter drops values outside the
				// parent's width, so the line stops at the edges.
				Center = PreDragCenter + e.GetPosition((Grid)this.Parent).X - anchorPoint.X;
				if (ClassLineChangedEvent != null)
				{
					// This fires on every move, even when Center rejected the new value, and
					// passes Value, which the drag itself does not change.
					ClassLineChangedEvent(this, Value);
				}
			}
		}

		private void HistogramClassLine_MouseUp(object sender, MouseButtonEventArgs e)
		{
			dragging = false;
			this.ReleaseMouseCapture();
		}

		private void HistogramClassLine_MouseDown(object sender, MouseButtonEventArgs e)
		{
			dragging = true;
			PreDragCenter = Center;
			anchorPoint = e.GetPosition((Grid)this.Parent);
			// Capture keeps MouseMove and MouseUp arriving when the cursor leaves the thin strip
			// during a fast drag.
			this.CaptureMouse();
		}

		private void HistogramClassLine_MouseLeave(object sender, MouseEventArgs e)
		{
			ClassLine.StrokeThickness = 1;
			deleteButton.Opacity = .5;
		}

		private void HistogramClassLine_MouseEnter(object sender, MouseEventArgs e)
		{
			ClassLine.StrokeThickness = 3;
			deleteButton.Opacity = 1;
		}

		private void HistogramClassLine_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// The line runs vertically through the middle of the strip at full height. The
			// button's margin centres it horizontally and makes it straddle the bottom edge, half
			// above and half below.
			ClassLine.X1 = ClassLine.X2 = this.Width / 2;
			ClassLine.Y1 = 0;
			ClassLine.Y2 = this.ActualHeight;
			deleteButton.Margin = new Thickness(this.ActualWidth / 2 - deleteButton.ActualWidth / 2, this.ActualHeight - deleteButton.ActualHeight / 2, this.ActualHeight / 2 - deleteButton.ActualWidth / 2, (-1 * deleteButton.ActualHeight / 2));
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
				if (value != _center)
				{
					if (this.Parent != null)
					{
						// Accepted values run from 0 up to, but not including, the parent width.
						// Values out of range are ignored, and Center stays unchanged.
						if (value >= 0 && value < ((Grid)this.Parent).ActualWidth)
						{
							_center = value;
							// The strip is placed by its left margin so its middle sits on Center:
							// with Width 3, Center 100 gives a left margin of 98.5.
							this.Margin = new Thickness(_center - this.Width / 2, this.Margin.Top, this.Margin.Right, this.Margin.Bottom);
						}
					}
					else
					{
						// Until the line has a parent, only negative values are rejected.
						if (value >= 0)
						{
							_center = value;
							this.Margin = new Thickness(_center - this.Width / 2, this.Margin.Top, this.Margin.Right, this.Margin.Bottom);
						}
					}
				}
			}
		}

		public bool DeleteButtonIsVisible
		{
			// Only Collapsed counts as not visible; Hidden still reads as visible.
			get { return deleteButton.Visibility == Visibility.Collapsed ? false : true; }
			set {
				if (value)
				{
					deleteButton.Visibility = Visibility.Visible;
				}
				else
				{
					deleteButton.Visibility = Visibility.Collapsed;
				}
			}
		}

	}
}
