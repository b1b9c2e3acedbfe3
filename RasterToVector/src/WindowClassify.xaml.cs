/*
 * Runs a dialog where the user splits a raster's value range into classes, drawn as vertical class
 * lines over a histogram chart. The constructor copies the caller's raster and classification
 * settings into the window's own objects and builds histogram bins. Assigning the settings
 * triggers classify(), which computes breaks for the chosen method and rebuilds ClassDetailsList,
 * the table of per-class areas. User edits (Ctrl-click to add a line, Ctrl or Ctrl+Alt with the
 * wheel to nudge one, dragging one) all go through evaluateClasslinePositions, which switches the
 * method to Custom and writes the new breaks back. Results leave the window only through
 * ApplyClassesEvent and CancelClassesEvent.
 */
namespace RasterToVector
{
	using CommonLib.HelperCode;
	using MapLib;
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.ComponentModel;
	using System.Linq;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Controls.DataVisualization.Charting;
	using System.Windows.Controls.DataVisualization.Charting.Primitives;
	using System.Windows.Input;
	using System.Windows.Media;

	/// <summary>
	/// Interaction logic for WindowClassify.xaml
	/// </summary>
	public partial class WindowClassify : Window
	{
		/// <summary>
		/// Routed commands handled by applyCommandHandler and applyCommandCanExecute below. Apply
		/// raises ApplyClassesEvent and keeps the window open.
		/// </summary>
		public static RoutedUICommand ApplyCommand = new RoutedUICommand("ApplyCommand", "ApplyCommand", typeof(WindowClassify));
		/// <summary>
		/// OK raises ApplyClassesEvent and then closes the window.
		/// </summary>
		public static RoutedUICommand OKCommand = new RoutedUICommand("OKCommand", "OKCommand", typeof(WindowClassify));

		#region dependency properties and their c#wrappers
		public static readonly DependencyProperty ClassDetailsListProperty = DependencyProperty.Register("ClassDetailsList", typeof(ObservableCollection<ClassDetails>), typeof(WindowClassify), new PropertyMetadata(null, new PropertyChangedCallback(classDetailsList_PropertyChanged)));
		public ObservableCollection<ClassDetails> ClassDetailsList { get { return (ObservableCollection<ClassDetails>)GetValue(ClassDetailsListProperty); } set { SetValue(ClassDetailsListProperty, value); } }
		/// <summary>
		/// Redraws the class lines only when the list goes from null to a value. classify() sets
		/// ClassDetailsList to null before applyClassBreaks assigns the new list, so each
		/// recomputing method redraws. Custom mode skips the null step, so its lines are not
		/// rebuilt.
		/// </summary>
		private static void classDetailsList_PropertyChanged(DependencyObject dobj, DependencyPropertyChangedEventArgs e)
		{
			if (e.OldValue == null)   // first instantiation
			{
				(dobj as WindowClassify).setClasslines();
			}
		}


		public static readonly DependencyProperty BinsProperty = DependencyProperty.Register("Bins", typeof(ObservableCollection<HistogramBin>), typeof(WindowClassify), new PropertyMetadata(null, new PropertyChangedCallback(bins_PropertyChanged)));
		public ObservableCollection<HistogramBin> Bins { get { return (ObservableCollection<HistogramBin>)GetValue(BinsProperty); } set { SetValue(BinsProperty, value); } }
		/// <summary>
		/// Any new bin collection immediately refreshes TotalArea, which applyClassBreaks uses for
		/// the last class.
		/// </summary>
		private static void bins_PropertyChanged(DependencyObject dobj, DependencyPropertyChangedEventArgs e)
		{
			(dobj as WindowClassify).calculateTotalArea();
		}


		public static readonly DependencyProperty TotalAreaProperty = DependencyProperty.Register("TotalArea", typeof(double), typeof(WindowClassify), new UIPropertyMetadata(0.0));
		public double TotalArea { get { return (double)GetValue(TotalAreaProperty); } set { SetValue(TotalAreaProperty, value); } }


		/// <summary>
		/// When true, every settings change is pushed out through ApplyClassesEvent, and the Apply
		/// command is disabled.
		/// </summary>
		public static readonly DependencyProperty AutoApplyChangesProperty = DependencyProperty.Register("AutoApplyChanges", typeof(bool), typeof(WindowClassify), new UIPropertyMetadata(false));
		public bool AutoApplyChanges { get { return (bool)GetValue(AutoApplyChangesProperty); } set { SetValue(AutoApplyChangesProperty, value); } }


		public static readonly DependencyProperty CurrentRasterStoreProperty = DependencyProperty.Register("CurrentRasterStore", typeof(RasterStoreFast), typeof(WindowClassify), new UIPropertyMetadata(null));
		public RasterStoreFast CurrentRasterStore { get { return (RasterStoreFast)GetValue(CurrentRasterStoreProperty); } set { SetValue(CurrentRasterStoreProperty, value); } }


		public static readonly DependencyProperty CurrentClassificationSettingsProperty = DependencyProperty.Register("CurrentClassificationSettings", typeof(ClassificationSettings), typeof(WindowClassify), new PropertyMetadata(null, new PropertyChangedCallback(currentClassificationSettings_PropertyChanged)));
		public ClassificationSettings CurrentClassificationSettings { get { return (ClassificationSettings)GetValue(CurrentClassificationSettingsProperty); } set { SetValue(CurrentClassificationSettingsProperty, value); } }
		/// <summary>
		/// The comparison is by reference. Replacing the settings object reclassifies, but changing
		/// a property inside it does not; that path goes through SettingsChangedEvent.
		/// </summary>
		private static void currentClassificationSettings_PropertyChanged(DependencyObject dobj, DependencyPropertyChangedEventArgs e)
		{
			if (e.OldValue != e.NewValue)
			{
				(dobj as WindowClassify).classify();
			}
		}
		#endregion

		protected EdgePanel ChartArea
		{
			get { return ChartRoot.FindName("ChartArea") as EdgePanel; }
		}

		protected Grid PlotArea
		{
			get { return ChartRoot.FindName("PlotArea") as Grid; }
		}

		protected Grid Crosshair
		{
			get { return ChartRoot.FindName("Crosshair") as Grid; }
		}

		/// <summary>
		/// First visual child of the chart, which is the root of its control template. It is null
		/// until the template has been built, and the named parts above (PlotArea, Crosshair, the
		/// "Classline" grid) are found through it.
		/// </summary>
		protected Grid ChartRoot
		{
			get { return VisualTreeHelper.GetChildrenCount(chartHistogram) > 0 ? VisualTreeHelper.GetChild(chartHistogram, 0) as Grid : null; }
		}

		protected LinearAxis YAxis
		{
			get { return this.ChartYAxis; }
		}

		protected LinearAxis XAxis
		{
			get { return ChartXAxis; }
		}

		/// <summary>
		/// Order matters here. Bins must be set before the settings, because assigning
		/// CurrentClassificationSettings runs classify(), and classify reads TotalArea and the
		/// bins. The SettingsChangedEvent subscription is made only after that first classify.
		/// </summary>
		public WindowClassify(RasterStore currentRasterStore, ClassificationSettings classificationSettings)
		{
			InitializeComponent();
			Loaded += windowClassify_Loaded;
			Closing += windowClassify_Closing;

			// The window works on its own RasterStoreFast built from the caller's metadata and
			// grid, so the caller's store object is not edited by this dialog.
			var tempRaster = new RasterStoreFast(currentRasterStore.RasterDataType, currentRasterStore.RasterName);
			tempRaster.Envelope = currentRasterStore.Envelope;
			tempRaster.NullValue = currentRasterStore.NullValue;
			tempRaster.UTMNS = currentRasterStore.UTMNS;
			tempRaster.UTMZone = currentRasterStore.UTMZone;
			tempRaster.ContinuousColorTable = currentRasterStore.ContinuousColorTable;
			tempRaster.ColorTableList = currentRasterStore.ColorTableList;

			CurrentRasterStore = tempRaster;
			this.CurrentRasterStore.SetGrid(currentRasterStore.GetGrid());

			this.Bins = MakeHistogramBins.MakeBins(this.CurrentRasterStore, 100, true);

			// The class breaks are copied value by value into a new collection, so edits made in
			// the dialog do not change the caller's ClassificationSettings object.
			var s = new ClassificationSettings();
			s.ClassBreaks = new System.Collections.ObjectModel.ObservableCollection<double>();
			foreach (var b in classificationSettings.ClassBreaks)
			{
				s.ClassBreaks.Add(b);
			}
			s.ClassificationMethod = classificationSettings.ClassificationMethod;
			s.IntervalForStdDev = classificationSettings.IntervalForStdDev;
			s.MinimumZoneSize = classificationSettings.MinimumZoneSize;
			s.NumClassesForEqualArea = classificationSettings.NumClassesForEqualArea;
			s.NumClassesForEqualInterval = classificationSettings.NumClassesForEqualInterval;
			s.RemoveSmallZones = classificationSettings.RemoveSmallZones;
			CurrentClassificationSettings = s;
			CurrentClassificationSettings.SettingsChangedEvent += new ClassificationSettings.SettingsChangedHandler(currentClassificationSettings_SettingsChangedEvent);

			// Class line positions are in pixels of the plot area, so they must be recomputed
			// whenever the chart is resized.
			chartHistogram.SizeChanged += chartHistogram_SizeChanged;
		}

		#region window event handlers
		private void windowClassify_Closing(object sender, CancelEventArgs e)
		{
			//  ensure that CurrentClassificationSettings is not back bound to UI or something else holding on to rasterstore
			CurrentClassificationSettings.SettingsChangedEvent -= new ClassificationSettings.SettingsChangedHandler(currentClassificationSettings_SettingsChangedEvent);
			GC.Collect();
		}

		public delegate void ApplyClassesHandler(object sender, EventArgs e);
		public event ApplyClassesHandler ApplyClassesEvent;
		public event ApplyClassesHandler CancelClassesEvent;

		private void windowClassify_Loaded(object sender, RoutedEventArgs e)
		{
			DataContext = this;
		}

		/// <summary>
		/// Raised by the settings object itself, for example when the method or class count changes
		/// in the UI. Breaks are recomputed first, so listeners on ApplyClassesEvent see the
		/// updated ClassDetailsList and ClassBreaks.
		/// </summary>
		private void currentClassificationSettings_SettingsChangedEvent(object sender, EventArgs e)
		{
			classify();
			if (AutoApplyChanges)
			{
				if (ApplyClassesEvent != null)
				{
					ApplyClassesEvent(this, new EventArgs());
				}
			}
		}

		/// <summary>
		/// The guards keep this from running before statistics or breaks exist. It is also how
		/// lines get their first drawing when the template was not ready during the constructor's
		/// classify.
		/// </summary>
		private void chartHistogram_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			if (CurrentRasterStore.ZStatistics != null)
			{
				if (CurrentClassificationSettings.ClassBreaks != null)
				{
					setClasslines();
				}
			}
		}
		#endregion

		private void buttonCancel_Click(object sender, RoutedEventArgs e)
		{
			if (this.CancelClassesEvent != null)
			{
				this.CancelClassesEvent(this, new EventArgs());
			}

			this.Close();
		}

		#region class lines
		/// <summary>
		/// Ignores notifications where the line ended where it started, so a click without movement
		/// does not rewrite the breaks.
		/// </summary>
		private void histogramClassLine_ClassLineChangedEvent(object sender, double value)
		{
			Console.WriteLine("+++++ New line position = " + value.ToString());
			HistogramClassLine changedClassLine = (HistogramClassLine)sender;
			if (changedClassLine.Center != changedClassLine.PreDragCenter)
			{
				evaluateClasslinePositions((HistogramClassLine)sender, value);
			}
		}
		#endregion

		#region add/remove class boundaries
		/// <summary>
		/// Ctrl-click adds a break at the clicked value. The pixel is mapped linearly onto the
		/// value range: with a plot width of 500, x = 125, a minimum of 10 and a range of 200, the
		/// value is 10 + 0.25 × 200 = 60.
		/// </summary>
		private void chartHistogram_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
			{
				CurrentClassificationSettings.ClassificationMethod = ClassificationMethods.Custom;

				var lineContainer = ChartRoot.FindName("Classline") as Grid;
				//  calculate the value where the click got
				double newLineValue = (e.GetPosition(lineContainer).X / PlotArea.ActualWidth) * CurrentRasterStore.ZStatistics.Range + CurrentRasterStore.ZStatistics.Minimum;

				//  make a copy of the current values
				var classBreaks = new List<double>(CurrentClassificationSettings.ClassBreaks.ToArray());
				//  add the new value and sort
				classBreaks.Add(newLineValue);
				// After sorting, the index of the new value is where its line is inserted among
				// the container's children. This keeps the children in the same order as the
				// sorted breaks.
				classBreaks.Sort();
				//  see where the new value is now
				int newLineLocation = classBreaks.IndexOf(newLineValue);

				//  insert the classline UIElement into the container
				HistogramClassLine line = new HistogramClassLine(newLineValue);
				lineContainer.Children.Insert(newLineLocation, line);
				//  assign an event handler
				line.ClassLineChangedEvent += histogramClassLine_ClassLineChangedEvent;
				// Center is set from the click pixel directly rather than from the value, so the
				// line appears exactly under the cursor.
				line.Center = e.GetPosition(lineContainer).X;
				line.UpdateLayout();

				//  turn the new list into an observable collection and copy it to the classification settings
				CurrentClassificationSettings.ClassBreaks = new ObservableCollection<double>(classBreaks);
			}
		}

		/// <summary>
		/// With Ctrl+Alt held, wheel up nudges the nearest line at or below the cursor to the
		/// right, and wheel down nudges the nearest line at or above it to the left. With Ctrl
		/// alone, wheel up moves the line at or above the cursor right, and wheel down moves the
		/// line at or below it left.
		/// </summary>
		private void chartHistogram_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
		{
			if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
			{
				if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
				{
					if (e.Delta >= 1)
					{
						var lineContainer = ChartRoot.FindName("Classline") as Grid;
						//  calculate the value where the click got
						double clickValue = (e.GetPosition(lineContainer).X / PlotArea.ActualWidth) * CurrentRasterStore.ZStatistics.Range + CurrentRasterStore.ZStatistics.Minimum;

						IncreaseLowerClassBoundary(clickValue);
					}
					else if (e.Delta <= -1)
					{
						var lineContainer = ChartRoot.FindName("Classline") as Grid;
						//  calculate the value where the click got
						double clickValue = (e.GetPosition(lineContainer).X / PlotArea.ActualWidth) * CurrentRasterStore.ZStatistics.Range + CurrentRasterStore.ZStatistics.Minimum;

						DecreaseUpperClassBoundary(clickValue);
					}
					// This return is required: Ctrl is still down, so without it the Ctrl-only
					// block below would also fire for the same wheel event.
					return;
				}
			}
			if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
			{
				if (e.Delta >= 1)
				{
					var lineContainer = ChartRoot.FindName("Classline") as Grid;
					//  calculate the value where the click got
					double clickValue = (e.GetPosition(lineContainer).X / PlotArea.ActualWidth) * CurrentRasterStore.ZStatistics.Range + CurrentRasterStore.ZStatistics.Minimum;

					IncreaseUpperClassBoundary(clickValue);
				}
				else if (e.Delta <= -1)
				{
					var lineContainer = ChartRoot.FindName("Classline") as Grid;
					//  calculate the value where the click got
					double clickValue = (e.GetPosition(lineContainer).X / PlotArea.ActualWidth) * CurrentRasterStore.ZStatistics.Range + CurrentRasterStore.ZStatistics.Minimum;

					DecreaseLowerClassBoundary(clickValue);
				}
			}
		}
		#endregion

		/// <summary>
		/// Moves the lowest line whose value is at or above currentValue right by 1% of the plot
		/// width (4 px for a 400 px plot), clamped to the right edge. PreDragCenter is recorded
		/// first so evaluateClasslinePositions can tell which other lines were jumped over.
		/// </summary>
		public void IncreaseUpperClassBoundary(double currentValue)
		{
			//  order by value, first where the value is greater than or equal to the current, if none found the result is null
			var lineContainer = ChartRoot.FindName("Classline") as Grid;
			HistogramClassLine firstLineGreaterThanClickValue = (from i in lineContainer.Children.OfType<HistogramClassLine>()
																 where i.Value >= currentValue
																 orderby i.Value
																 select i).FirstOrDefault();
			if (firstLineGreaterThanClickValue != null)
			{
				firstLineGreaterThanClickValue.PreDragCenter = firstLineGreaterThanClickValue.Center;
				firstLineGreaterThanClickValue.Center += (PlotArea.ActualWidth * 0.01);
				if (firstLineGreaterThanClickValue.Center > PlotArea.ActualWidth)
				{
					firstLineGreaterThanClickValue.Center = PlotArea.ActualWidth;
				}
				evaluateClasslinePositions(firstLineGreaterThanClickValue, firstLineGreaterThanClickValue.Value);
			}
		}

		/// <summary>
		/// Same line selection as IncreaseUpperClassBoundary, but the line moves left by 1% of the
		/// plot width, clamped at 0. The line's old Value is passed, which sends
		/// evaluateClasslinePositions down its drag path rather than its delete path.
		/// </summary>
		public void DecreaseUpperClassBoundary(double currentValue)
		{
			//  order by value, first where the value is greater than or equal to the current, if none found the result is null
			var lineContainer = ChartRoot.FindName("Classline") as Grid;
			var firstLineGreaterThanClickValue = (from i in lineContainer.Children.OfType<HistogramClassLine>()
												  where i.Value >= currentValue
												  orderby i.Value
												  select i).FirstOrDefault();
			if (firstLineGreaterThanClickValue != null)
			{
				firstLineGreaterThanClickValue.PreDragCenter = firstLineGreaterThanClickValue.Center;
				firstLineGreaterThanClickValue.Center -= (PlotArea.ActualWidth * 0.01);
				if (firstLineGreaterThanClickValue.Center < 0)
				{
					firstLineGreaterThanClickValue.Center = 0;
				}
				evaluateClasslinePositions(firstLineGreaterThanClickValue, firstLineGreaterThanClickValue.Value);
			}
		}

		/// <summary>
		/// Picks the highest line whose value is at or below currentValue and moves it right by 1%
		/// of the plot width, up to the right edge. Nothing happens when no line lies at or below
		/// the cursor value.
		/// </summary>
		public void IncreaseLowerClassBoundary(double currentValue)
		{
			//  order by value, last where the value is less than or equal to the current, if none found the result is null
			var lineContainer = ChartRoot.FindName("Classline") as Grid;
			var lastLineLessThanClickValue = (from i in lineContainer.Children.OfType<HistogramClassLine>()
											  where i.Value <= currentValue
											  orderby i.Value descending
											  select i).FirstOrDefault();
			if (lastLineLessThanClickValue != null)
			{
				lastLineLessThanClickValue.PreDragCenter = lastLineLessThanClickValue.Center;
				lastLineLessThanClickValue.Center += (PlotArea.ActualWidth * 0.01);
				if (lastLineLessThanClickValue.Center > PlotArea.ActualWidth)
				{
					lastLineLessThanClickValue.Center = PlotArea.ActualWidth;
				}
				evaluateClasslinePositions(lastLineLessThanClickValue, lastLineLessThanClickValue.Value);
			}
		}

		/// <summary>
		/// Picks the highest line at or below currentValue and moves it left by 1% of the plot
		/// width, not below 0.
		/// </summary>
		public void DecreaseLowerClassBoundary(double currentValue)
		{
			//  order by value, last where the value is less than or equal to the current, if none found the result is null
			var lineContainer = ChartRoot.FindName("Classline") as Grid;
			var lastLineLessThanClickValue = (from i in lineContainer.Children.OfType<HistogramClassLine>()
											  where i.Value <= currentValue
											  orderby i.Value descending
											  select i).FirstOrDefault();
			if (lastLineLessThanClickValue != null)
			{
				lastLineLessThanClickValue.PreDragCenter = lastLineLessThanClickValue.Center;
				lastLineLessThanClickValue.Center -= (PlotArea.ActualWidth * 0.01);
				if (lastLineLessThanClickValue.Center < 0)
				{
					lastLineLessThanClickValue.Center = 0;
				}
				evaluateClasslinePositions(lastLineLessThanClickValue, lastLineLessThanClickValue.Value);
			}
		}

		/// <summary>
		/// Rebuilds the break list after one line moved or was deleted. The moved line is
		/// recognised by equal Value. Its new value comes from its pixel Center, and it is written
		/// back to the line. Lines it jumped over are removed from the container, and their breaks
		/// are dropped.
		/// </summary>
		private void evaluateClasslinePositions(HistogramClassLine histogramClassLine, double value)
		{
			// Any hand edit of the lines switches the method to Custom. This makes classify() keep
			// the breaks instead of recomputing them.
			CurrentClassificationSettings.ClassificationMethod = ClassificationMethods.Custom;

			Grid classline = ChartRoot.FindName("Classline") as Grid;
			var breaks = new List<double>();
			var linesToRemove = new List<HistogramClassLine>();

			// A NaN value signals deletion. Only the given line is removed, and the remaining
			// breaks are kept as they were.
			if (double.IsNaN(value))
			{
				//  if the value is not defined, assume this function is being called during a delete operation
				var lineToRemove = classline.Children.OfType<HistogramClassLine>().Where(i => i == histogramClassLine).First();
				linesToRemove.Add(lineToRemove);
				breaks = new List<double>(CurrentClassificationSettings.ClassBreaks.ToArray());
				breaks.Remove(lineToRemove.Value);
			}
			else
			{
				foreach (var line in classline.Children.OfType<HistogramClassLine>().Select(i => i))
				{
					if (histogramClassLine.Value == line.Value)
					{
						//  the user clicked and dragged
						double newValue = (histogramClassLine.Center / PlotArea.ActualWidth) * CurrentRasterStore.ZStatistics.Range + CurrentRasterStore.ZStatistics.Minimum;
						breaks.Add(newValue);
						//  update the histogram class line with the new value
						histogramClassLine.Value = newValue;
					}
					else
					{
						//  if the click and the drag are both less than or greater than the value, no cross-over has occurred
						//  if they are the sme sign then we don't care here, and the breaks won't be updated
						//  recall that center is in coordinates, so need to convert it to value by inverse of calc below
						double currentValue = PlotArea.ActualWidth * (line.Value - CurrentRasterStore.ZStatistics.Minimum) / CurrentRasterStore.ZStatistics.Range;
						Console.WriteLine((currentValue).ToString() + "    " + histogramClassLine.PreDragCenter + "    " + histogramClassLine.Center);
						// A line is kept only if it lies on the same side of both the pre-drag and
						// the new position of the moved line. A line at 200 px with a drag from
						// 150 to 250 gives +1 versus -1, so it is removed.
						if (Math.Sign(currentValue - histogramClassLine.PreDragCenter) == Math.Sign(currentValue - histogramClassLine.Center))
						{
							breaks.Add(line.Value);
						}
						else
						{
							// The line to remove is looked up again by value, so every line
							// holding that same value is matched, and the first one found is
							// queued.
							linesToRemove.Add(classline.Children.OfType<HistogramClassLine>().Where(i => i.Value == line.Value).First());
						}
					}
				}
			}
			// Removal happens after the loop, because changing Children while enumerating it would
			// throw.
			foreach (var line in linesToRemove)
			{
				classline.Children.Remove(line);
			}

			//  turn the new list into an observable collection and copy it to the classification settings
			CurrentClassificationSettings.ClassBreaks = new ObservableCollection<double>(breaks);
		}
		#region crosshairs
		/// <summary>
		/// Only tracks the mouse once the histogram series has data. The crosshair's DataContext is
		/// the raw mouse point within the Crosshair element.
		/// </summary>
		private void crosshairContainer_MouseMove(object sender, MouseEventArgs e)
		{
			if (this.histogramColumnSeries.ItemsSource == null)
			{
				return;
			}

			Point mouseCoords = e.GetPosition(this.Crosshair);

			getPlotAreaCoordinates(mouseCoords);
			Crosshair.DataContext = mouseCoords;
		}

		private void crosshairContainer_MouseEnter(object sender, MouseEventArgs e)
		{
			setCrossHairVisibility(true);
		}

		private void crosshairContainer_MouseLeave(object sender, MouseEventArgs e)
		{
			setCrossHairVisibility(false);
		}

		private void setCrossHairVisibility(bool visible)
		{
			Crosshair.Visibility = visible ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
			// The cursor is hidden while the crosshair is shown, so the crosshair itself acts as
			// the pointer.
			ChartRoot.Cursor = visible ? Cursors.None : Cursors.Arrow;
		}

		/// <summary>
		/// Returns (data value, count) under a pixel. Y is flipped because chart axis positions are
		/// measured from the bottom while mouse Y grows downwards. X uses the same linear mapping
		/// as the class lines.
		/// </summary>
		private KeyValuePair<double, double> getPlotAreaCoordinates(Point position)
		{
			var yValue = YAxis.GetValueAtPosition(new System.Windows.Controls.DataVisualization.UnitValue(PlotArea.ActualHeight - position.Y, System.Windows.Controls.DataVisualization.Unit.Pixels));
			return new KeyValuePair<double, double>(CurrentRasterStore.ZStatistics.Minimum + CurrentRasterStore.ZStatistics.Range * (position.X / PlotArea.ActualWidth), (double)yValue);
		}
		#endregion

		#region commands

		private void oKCommandHandler(object sender, ExecutedRoutedEventArgs e)
		{
			if (ApplyClassesEvent != null)
			{
				ApplyClassesEvent(this, new EventArgs());
			}

			Close();
		}

		private void oKCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = true;
		}
		private void applyCommandHandler(object sender, ExecutedRoutedEventArgs e)
		{
			if (ApplyClassesEvent != null)
			{
				ApplyClassesEvent(this, new EventArgs());
			}
		}

		private void applyCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			// Apply is disabled under AutoApplyChanges, because each change has already been sent.
			e.CanExecute = !AutoApplyChanges;
		}
		#endregion

		#region --- classification methods ---
		/// <summary>
		/// Recomputes breaks for the selected method, stores them, and rebuilds the class table.
		/// For every method except Custom, ClassDetailsList is first set to null, so the later
		/// assignment triggers setClasslines to redraw the lines.
		/// </summary>
		private void classify()
		{
			List<double> breaks = new List<double>();

			if (CurrentClassificationSettings.ClassificationMethod != ClassificationMethods.EqualCount &&
				CurrentClassificationSettings.ClassificationMethod != ClassificationMethods.FromDefFile)
			{
				switch (CurrentClassificationSettings.ClassificationMethod)
				{
					case ClassificationMethods.StdDev:
						//  base classes on the mean, incrementing by the Standard Deviation

						if (CurrentClassificationSettings.IntervalForStdDev > 0)
						{
							// Breaks are the mean plus and minus each multiple of the interval up
							// to 2 standard deviations. An interval of 0.5 gives the mean and
							// ±0.5, ±1, ±1.5 and ±2 SD, which is nine values before trimming.
							for (double interval = 0; interval <= 2; interval += CurrentClassificationSettings.IntervalForStdDev)
							{
								if (interval == 0)
								{
									breaks.Add(CurrentRasterStore.ZStatistics.Mean);
								}
								else
								{
									breaks.Add(CurrentRasterStore.ZStatistics.Mean + interval * CurrentRasterStore.ZStatistics.StandardDeviation);
									breaks.Add(CurrentRasterStore.ZStatistics.Mean - interval * CurrentRasterStore.ZStatistics.StandardDeviation);
								}
							}
							breaks.Sort();

							//  remove values beyond the max/min
							for (int i = breaks.Count - 1; i >= 0; i--)
							{
								if (breaks[i] < CurrentRasterStore.ZStatistics.Minimum || breaks[i] > CurrentRasterStore.ZStatistics.Maximum)
								{
									breaks.RemoveAt(i);
								}

							}
						}
						break;
					case ClassificationMethods.EqualInterval:
						if (CurrentClassificationSettings.NumClassesForEqualInterval > 0)
						{
							// For 4 classes with a minimum of 0 and a range of 100, the spacing is
							// 25 and the breaks are 25, 50 and 75. One class gives no breaks.
							double classSpacing = CurrentRasterStore.ZStatistics.Range / CurrentClassificationSettings.NumClassesForEqualInterval;
							for (int i = 1; i < CurrentClassificationSettings.NumClassesForEqualInterval; i++)
							{
								breaks.Add(CurrentRasterStore.ZStatistics.Minimum + i * classSpacing);
							}
						}
						break;
					case ClassificationMethods.EqualArea:
						if (CurrentClassificationSettings.NumClassesForEqualArea > 0)
						{
							breaks = getEqualAreaMaxValues(CurrentClassificationSettings.NumClassesForEqualArea);
						}
						break;
					case ClassificationMethods.Custom:
						// In Custom mode the current breaks are left as they are, and only the
						// class table is recomputed. The lines are not redrawn.
						applyClassBreaks();
						return;
				}
			}
			ClassDetailsList = null;
			CurrentClassificationSettings.ClassBreaks = new ObservableCollection<double>(breaks);

			applyClassBreaks();
		}

		private void setClasslines()
		{
			// ChartRoot is null until the chart template is applied. In that case nothing is drawn
			// here, and chart_SizeChanged draws the lines later.
			if (ChartRoot != null)
			{
				var lines = ChartRoot.FindName("Classline") as Grid;
				lines.Children.Clear();
				Console.WriteLine("add histo lines 1 @ " + string.Join(",", CurrentClassificationSettings.ClassBreaks.Select(s => s.ToString("N2")).ToArray()));

				foreach (var val in CurrentClassificationSettings.ClassBreaks)
				{
					//  instantiate a classline, add it to the container
					var l = new HistogramClassLine(val);
					lines.Children.Add(l);
					l.ClassLineChangedEvent += new HistogramClassLine.ClassLineChangedHandler(histogramClassLine_ClassLineChangedEvent);
					// Inverse of the click mapping, from value to pixel. With a width of 500, a
					// minimum of 10, a range of 200 and a value of 60, the line sits at 125 px.
					l.Center = PlotArea.ActualWidth * (val - CurrentRasterStore.ZStatistics.Minimum) / CurrentRasterStore.ZStatistics.Range;
					l.UpdateLayout();
				}
				Console.WriteLine("add histo lines 2 @ " + string.Join(",", CurrentClassificationSettings.ClassBreaks.Select(s => s.ToString("N2")).ToArray()));
			}
		}

		/// <summary>
		/// Builds one ClassDetails per class. n breaks give n + 1 classes. Class i spans from the
		/// previous break (or the minimum) to break i, and its area is areaBelowValue(break i)
		/// minus the area below the previous break. The last class takes whatever remains of
		/// TotalArea.
		/// </summary>
		private void applyClassBreaks()
		{
			//  breaks = upper bounds of each class

			ObservableCollection<ClassDetails> details = new ObservableCollection<ClassDetails>();
			// With no breaks, the whole range is a single class holding all of TotalArea.
			if (CurrentClassificationSettings.ClassBreaks.Count == 0)
			{
				ClassDetails detail = new ClassDetails(0,
					CurrentRasterStore.ZStatistics.Mean,
					this.TotalArea,
					CurrentRasterStore.ZStatistics.Minimum,
					CurrentRasterStore.ZStatistics.Maximum);
				details.Add(detail);
			}
			else
			{
				var previousArea = (double)0;
				for (int i = 0; i <= CurrentClassificationSettings.ClassBreaks.Count; i++)
				{
					ClassDetails detail;
					if (i < CurrentClassificationSettings.ClassBreaks.Count)
					{
						var currentArea = this.areaBelowValue(CurrentClassificationSettings.ClassBreaks[i]);
						detail = new ClassDetails(i,
													0,
													currentArea - previousArea,
													i == 0 ? CurrentRasterStore.ZStatistics.Minimum : CurrentClassificationSettings.ClassBreaks[i - 1],
													i == CurrentClassificationSettings.ClassBreaks.Count ? CurrentRasterStore.ZStatistics.Maximum : CurrentClassificationSettings.ClassBreaks[i]
													);
						previousArea = currentArea;
					}
					else
					{
						detail = new ClassDetails(i,
													0,
													this.TotalArea - previousArea,
													CurrentClassificationSettings.ClassBreaks[i - 1],
													CurrentRasterStore.ZStatistics.Maximum
													);
					}
					details.Add(detail);
				}
			}
			ClassDetailsList = details;
		}

		/// <summary>
		/// Returns the histogram area below a value. Each bin spans from the midpoint with its left
		/// neighbour to the midpoint with its right neighbour; the first bin starts at the data
		/// minimum. Whole bins below the value add their full area, and the bin containing it adds
		/// a linear share. For example, a bin spanning 10–20 with area 50 and a value of 14 adds
		/// 0.4 × 50 = 20.
		/// </summary>
		private double areaBelowValue(double value)
		{
			//  linear interpolation
			double area = 0;
			double lowerBound = CurrentRasterStore.ZStatistics.Minimum;
			double upperBound = CurrentRasterStore.ZStatistics.Maximum;
			// At least two bins are needed to compute midpoints, so fewer than two returns 0.
			if (this.Bins.Count <= 1)
			{
				return area;
			}

			for (int i = 0; i < this.Bins.Count; i++)
			{
				if (i == 0)
				{
					upperBound = this.Bins[0].BinValueActual + (this.Bins[1].BinValueActual - this.Bins[0].BinValueActual) / 2;
				}
				else if (i == this.Bins.Count - 1)
				{
					lowerBound = this.Bins[this.Bins.Count - 2].BinValueActual + (this.Bins[this.Bins.Count - 1].BinValueActual - this.Bins[this.Bins.Count - 2].BinValueActual) / 2;
				}
				else
				{
					upperBound = this.Bins[i].BinValueActual + (this.Bins[i + 1].BinValueActual - this.Bins[i].BinValueActual) / 2;
					lowerBound = this.Bins[i - 1].BinValueActual + (this.Bins[i].BinValueActual - this.Bins[i - 1].BinValueActual) / 2;
				}
				if (upperBound < value)
				{
					area += this.Bins[i].BinArea;
				}
				else
				{
					double portion = (value - lowerBound) / (upperBound - lowerBound);
					area += (portion * this.Bins[i].BinArea);
					break;
				}
			}
			return area;
		}

		/// <summary>
		/// Breaks that give each class about the same number of non-null cells. With 10 sorted
		/// values and 3 classes, count = 10 / 3 = 3 by integer division. The break is added when
		/// the running count passes 3 (i = 3, so array[2]) and passes 6 (i = 6, so array[5]). That
		/// gives intervalCount - 1 breaks. An all-null grid gives none.
		/// </summary>
		private List<double> getEqualAreaMaxValues(int intervalCount)
		{
			var store = this.CurrentRasterStore;
			var grid = store.GetGrid();
			var nullvalue = store.NullValue;
			var columns = store.ColumnCount;
			var rows = store.RowCount;
			var maxValues = new List<double>();

			//  sort the values and put them in a list
			var array = new List<double>();
			for (int c = 0; c < columns; c++)
			{
				for (int r = 0; r < rows; r++)
				{
					// Cells equal to the raster's NullValue are left out, so they count toward no
					// class.
					if (grid[c, r] != nullvalue)
					{
						array.Add(grid[c, r]);
					}
				}
			}
			array.Sort();

			//  find the value for each class break
			var pixelsSoFar = 0;
			var count = array.Count / intervalCount;
			var index = 1;
			for (int i = 0; i < array.Count; i++)
			{
				pixelsSoFar++;
				if (i > 0 && pixelsSoFar > index * count)
				{
					maxValues.Add(array[i - 1]);
					index++;
					// Stops after intervalCount - 1 breaks. The last class is bounded by the data
					// maximum, not by a break.
					if (index == intervalCount)
					{
						break;
					}
				}
			}
			return maxValues;
		}

		/// <summary>
		/// TotalArea is the sum of all bin areas. The last class in applyClassBreaks takes
		/// TotalArea minus the area below the last break, so these two must stay consistent.
		/// </summary>
		private void calculateTotalArea()
		{
			double area = 0;
			for (int i = 0; i < this.Bins.Count; i++)
			{
				area += this.Bins[i].BinArea;
			}
			TotalArea = area;
		}
		#endregion
	}
}
