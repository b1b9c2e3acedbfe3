/*
 * Hosts an interactive OxyPlot chart for editing a cross-section profile. The profile is a row of
 * nodes joined by straight or Bezier curves, with fill and cut batter slopes at each end, water
 * and breach areas, and vertical guidelines. RefreshChartModel builds the PlotModel on its first
 * call, attaches mouse handlers to each series and annotation, and publishes those objects through
 * dependency properties. Every edit writes directly into SelectedSweepProfile and then calls
 * drawSectionOnPlot, which clears the plotted points and rebuilds them from the profile. Changes
 * raised by the profile itself arrive through a 0.1 s DispatcherTimer. The batter arrows are
 * retried on layout and size changes until OxyPlot's screen transforms work.
 */
using CommonLib;
using CommonLib.HelperCode;
using MapLib.Design_Tools;
using Newtonsoft.Json;
using NGettext.Wpf;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ControlOverlays
{
	public partial class CtrlProfileSweeper : UserControl
	{
		/// <summary>
		/// DataContext is the control itself, so the XAML bindings resolve against its own
		/// dependency properties. Building the chart waits for Loaded, and LayoutUpdated keeps
		/// retrying the batter arrows until they can be placed.
		/// </summary>
		public CtrlProfileSweeper()
		{
			InitializeComponent();
			DataContext = this;
			Loaded += onLoaded;
			LayoutUpdated += ctrlProfileSweeper_LayoutUpdated;
		}

		/// <summary>
		/// Runs on every layout pass until setBatterArrows succeeds, which happens once the axes
		/// give real screen coordinates. It then redraws without refreshing data and unsubscribes,
		/// so later layout passes do no work here.
		/// </summary>
		private void ctrlProfileSweeper_LayoutUpdated(object sender, EventArgs args)
		{
			if (setBatterArrows())
			{
				ProfileModel.InvalidatePlot(false);
				LayoutUpdated -= ctrlProfileSweeper_LayoutUpdated;
			}
		}

		/// <summary>
		/// Factor passed to ZoomAllAxes after ResetAllAxes. A factor below 1 zooms out, which
		/// leaves a margin around the data.
		/// </summary>
		private static readonly double ZOOMRATE = 0.9;
		/// <summary>
		/// Static, so every instance of the control shares it. The "Zoom to all" menu item sets it
		/// only around its own call to setBatterArrows, which refreshes the plot in XY mode and
		/// clears it again.
		/// </summary>
		private static bool _isZoomToAll = false;

		/// <summary>
		/// Screen offset between the grabbed marker and the mouse pointer. It is recorded on
		/// MouseDown and added back on MouseMove, so a dragged node or arrow tip keeps that offset
		/// instead of jumping to the pointer. The node series and all four batter arrows share it,
		/// and it is reset to zero on mouse up.
		/// </summary>
		private ScreenVector _deltaOfPointToMove = new ScreenVector(0, 0);
		/// <summary>
		/// Colour the batter arrows return to when a drag ends; they are set to red while being
		/// dragged.
		/// </summary>
		private readonly OxyColor _originalArrowColor = OxyColors.Green;

		#region DP offsetVisibility

		/// <summary>
		/// Flipped by shiftButton_Click. It has no change callback in this class.
		/// </summary>
		public static readonly DependencyProperty OffsetVisibilityProperty =
			DependencyProperty.Register("OffsetVisibility", typeof(bool), typeof(CtrlProfileSweeper),
				new UIPropertyMetadata(false));

		public bool OffsetVisibility
		{
			get => (bool) GetValue(OffsetVisibilityProperty);
			set => SetValue(OffsetVisibilityProperty, value);
		}

		#endregion

		#region DP offsetDistance

		/// <summary>
		/// Step added to NodeMovedX or NodeMovedY and passed to moveNodesBy on each shift-button
		/// click; defaults to 1.0.
		/// </summary>
		public static readonly DependencyProperty OffsetDistanceProperty =
			DependencyProperty.Register("OffsetDistance", typeof(double), typeof(CtrlProfileSweeper),
				new UIPropertyMetadata(1.0));

		public double OffsetDistance
		{
			get => (double) GetValue(OffsetDistanceProperty);
			set => SetValue(OffsetDistanceProperty, value);
		}

		#endregion

		/// <summary>
		/// Change callback for SelectedSweepProfile. Guidelines are rebuilt first, and only once a
		/// model exists. The chart is then refreshed, and only after that is the recursive change
		/// handler moved from the old profile to the new one. As a result, changes the refresh
		/// makes to the new profile do not reach the debounce timer. Unsubscribing the old profile
		/// stops a replaced profile from redrawing this control.
		/// </summary>
		public static void OnSweepProfilePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (((CtrlProfileSweeper) d).ProfileModel != null) redrawGuideLines((CtrlProfileSweeper) d);
			((CtrlProfileSweeper) d).RefreshChartModel();
			var newSweepProfile = e.NewValue as SweepProfile;
			if (newSweepProfile != null)
				newSweepProfile.PropertyChangedRecursive += ((CtrlProfileSweeper) d).sweepProfile_PropertyChangedRecursive;
			var oldSweepProfile = e.OldValue as SweepProfile;
			if (oldSweepProfile != null)
				oldSweepProfile.PropertyChangedRecursive -= ((CtrlProfileSweeper) d).sweepProfile_PropertyChangedRecursive;
		}

		/// <summary>
		/// Removes every LineAnnotation from the model and the local list, then re-creates them
		/// from the current profile's stored guideline X values. The copy is taken before
		/// updateGuideLines overwrites the profile's list with the now-empty local list. That list
		/// is cleared, and addGuideLine re-appends each value one at a time, so the stored list
		/// ends up matching the drawn lines.
		/// </summary>
		private static void redrawGuideLines(CtrlProfileSweeper ctrlProfileSweeper)
		{
			foreach (var lineAnnotation in ctrlProfileSweeper.ProfileModel.Annotations.Where(a => a is LineAnnotation)
				.ToList())
				ctrlProfileSweeper.ProfileModel.Annotations.Remove(lineAnnotation);
			ctrlProfileSweeper.Guidelines.Clear();

			var sweepProfile = ctrlProfileSweeper.SelectedSweepProfile;
			if (sweepProfile != null)
			{
				var guidelinesToAdd = sweepProfile.Guidelines.ToList();
				ctrlProfileSweeper.updateGuideLines();
				sweepProfile.Guidelines.Clear();
				foreach (var guideline in guidelinesToAdd) ctrlProfileSweeper.addGuideLine(guideline);
			}
		}

		#region DP EnableGuides

		public static readonly DependencyProperty EnableGuidesProperty =
			DependencyProperty.Register("EnableGuides", typeof(bool), typeof(CtrlProfileSweeper),
				new PropertyMetadata(true));

		public bool EnableGuides
		{
			get => (bool) GetValue(EnableGuidesProperty);
			set => SetValue(EnableGuidesProperty, value);
		}

		/// <summary>
		/// Created on the first profile change and reused for every later one.
		/// </summary>
		private DispatcherTimer _debouncedRefreshChart;

		/// <summary>
		/// Handles changes anywhere inside the selected profile. It does not redraw inline; instead
		/// it starts a one-shot 0.1 s timer. The tick redraws the section, shows the Bezier handles
		/// around the selected node again, and stops the timer. The redraw therefore runs after the
		/// change notification has returned, not inside it.
		/// </summary>
		private void sweepProfile_PropertyChangedRecursive(object s, string propertyNames)
		{
			//This fixes problem where we get massively nested call stacks as this drawSectionOnPlot() may call another property change, the next process doesn't call it etc etc etc until crash on deep execution stack
			if (_debouncedRefreshChart == null)
			{
				_debouncedRefreshChart = new DispatcherTimer {Interval = TimeSpan.FromSeconds(0.1), IsEnabled = false};
				_debouncedRefreshChart.Tick += (s2, e) =>
				{
					drawSectionOnPlot();
					// IndexOf gives -1 when nothing or a batter is selected, because the cast to
					// SweepNode yields null. showBeziers then receives -2 and only clears the
					// handle lines.
					if (SelectedSweepProfile != null)
						showBeziers(SelectedSweepProfile.Nodes.IndexOf(SelectedNode as SweepNode) - 1);
					_debouncedRefreshChart.Stop();
				};
			}

			// Starting an already running timer still leaves a single pending tick, and the tick
			// stops the timer, so a burst of changes produces one redraw.
			_debouncedRefreshChart.Start();
			_debouncedRefreshChart.Tag = propertyNames;
		}

		#endregion

		#region DP SweepProfile

		/// <summary>
		/// Registered under the name SelectedSweepProfile, which is the name bindings use; the
		/// field name differs from it.
		/// </summary>
		public static readonly DependencyProperty SweepProfileProperty =
			DependencyProperty.Register("SelectedSweepProfile", typeof(SweepProfile), typeof(CtrlProfileSweeper),
				new PropertyMetadata(null, OnSweepProfilePropertyChanged));

		public SweepProfile SelectedSweepProfile
		{
			get => (SweepProfile) GetValue(SweepProfileProperty);
			set => SetValue(SweepProfileProperty, value);
		}

		#endregion

		#region DP Plot Model

		/// <summary>
		/// Null until the first RefreshChartModel; several callbacks check it before touching the
		/// chart.
		/// </summary>
		public static readonly DependencyProperty ProfileModelProperty =
			DependencyProperty.Register("ProfileModel", typeof(PlotModel), typeof(CtrlProfileSweeper),
				new UIPropertyMetadata(null));

		public PlotModel ProfileModel
		{
			get => (PlotModel) GetValue(ProfileModelProperty);
			set => SetValue(ProfileModelProperty, value);
		}

		#endregion

		#region DP PointSeries

		/// <summary>
		/// Node markers, one point per profile node in node order. The node and add-marker handlers
		/// use its point indices directly as indices into SelectedSweepProfile.Nodes.
		/// </summary>
		public static readonly DependencyProperty PointSeriesProperty =
			DependencyProperty.Register("PointSeries", typeof(LineSeries), typeof(CtrlProfileSweeper),
				new UIPropertyMetadata(null));

		public LineSeries PointSeries
		{
			get => (LineSeries) GetValue(PointSeriesProperty);
			set => SetValue(PointSeriesProperty, value);
		}

		#endregion

		#region DP LineSeries

		/// <summary>
		/// The default metadata value is a single LineSeries instance shared by every control until
		/// RefreshChartModel assigns its own. This series carries the sampled curve through all
		/// nodes.
		/// </summary>
		public static readonly DependencyProperty LineSeriesProperty =
			DependencyProperty.Register("MainLineSeries", typeof(LineSeries), typeof(CtrlProfileSweeper),
				new UIPropertyMetadata(new LineSeries()));

		public LineSeries MainLineSeries
		{
			get => (LineSeries) GetValue(LineSeriesProperty);
			set => SetValue(LineSeriesProperty, value);
		}

		#endregion

		#region DP WaterSeries

		/// <summary>
		/// One AreaSeries per water shape the chart can show. RefreshChartModel creates one, and
		/// drawSectionOnPlot fills at most as many as exist here.
		/// </summary>
		public static readonly DependencyProperty WaterSeriesProperty =
			DependencyProperty.Register("WaterSeries", typeof(List<AreaSeries>), typeof(CtrlProfileSweeper),
				new UIPropertyMetadata(null));

		public List<AreaSeries> WaterSeries
		{
			get => (List<AreaSeries>) GetValue(WaterSeriesProperty);
			set => SetValue(WaterSeriesProperty, value);
		}

		#endregion

		#region DP BreachedSeries

		/// <summary>
		/// RefreshChartModel creates three of these, so at most three breach shapes are drawn.
		/// </summary>
		public static readonly DependencyProperty BreachedSeriesProperty =
			DependencyProperty.Register("BreachedSeries", typeof(List<AreaSeries>), typeof(CtrlProfileSweeper),
				new UIPropertyMetadata(null));

		public List<AreaSeries> BreachedSeries
		{
			get => (List<AreaSeries>) GetValue(BreachedSeriesProperty);
			set => SetValue(BreachedSeriesProperty, value);
		}

		#endregion

		#region DP WaterAnnotation

		/// <summary>
		/// Label for the water area; drawSectionOnPlot repositions it and sets its text on each
		/// redraw, or hides it when the profile has no water text.
		/// </summary>
		public static readonly DependencyProperty WaterAnnotationProperty =
			DependencyProperty.Register("WaterAnnotation", typeof(TextAnnotation), typeof(CtrlProfileSweeper),
				new UIPropertyMetadata(null));

		public TextAnnotation WaterAnnotation
		{
			get => (TextAnnotation) GetValue(WaterAnnotationProperty);
			set => SetValue(WaterAnnotationProperty, value);
		}

		#endregion

		#region DP LeftBezierProfileLine

		/// <summary>
		/// Handle line for the node before the selected one, holding points in the order node,
		/// node, handle. Only the handle at index 2 can be dragged.
		/// </summary>
		public static readonly DependencyProperty LeftBezierProfileLineProperty =
			DependencyProperty.Register("LeftBezierProfileLine", typeof(LineSeries), typeof(CtrlProfileSweeper),
				new UIPropertyMetadata(null));

		public LineSeries LeftBezierProfileLine
		{
			get => (LineSeries) GetValue(LeftBezierProfileLineProperty);
			set => SetValue(LeftBezierProfileLineProperty, value);
		}

		#endregion

		#region DP CenterBezierProfileLine

		/// <summary>
		/// Handle line for the selected node. It holds the left handle (or the node itself on the
		/// first node), then the node, then the right handle (left out on the last node). Even
		/// indices are the draggable handles.
		/// </summary>
		public static readonly DependencyProperty CenterBezierProfileLineProperty =
			DependencyProperty.Register("CenterBezierProfileLine", typeof(LineSeries), typeof(CtrlProfileSweeper),
				new UIPropertyMetadata(null));

		public LineSeries CenterBezierProfileLine
		{
			get => (LineSeries) GetValue(CenterBezierProfileLineProperty);
			set => SetValue(CenterBezierProfileLineProperty, value);
		}

		#endregion

		#region DP AddingPositionMarker

		/// <summary>
		/// Holds at most one point: the snap position on the main line where a left click inserts a
		/// new node.
		/// </summary>
		public static readonly DependencyProperty AddingPositionMarkerProperty =
			DependencyProperty.Register("AddingPositionMarker", typeof(LineSeries), typeof(CtrlProfileSweeper),
				new UIPropertyMetadata(null));

		public LineSeries AddingPositionMarker
		{
			get => (LineSeries) GetValue(AddingPositionMarkerProperty);
			set => SetValue(AddingPositionMarkerProperty, value);
		}

		#endregion

		#region DP FakeGuideMarker

		/// <summary>
		/// Transparent series filled by updateGuideLines with one point per guideline at (X, 0), so
		/// the axes' auto-range includes the guideline positions.
		/// </summary>
		public static readonly DependencyProperty FakeGuideMarkerProperty =
			DependencyProperty.Register("FakeGuideMarker", typeof(LineSeries), typeof(CtrlProfileSweeper),
				new UIPropertyMetadata(null));

		public LineSeries FakeGuideMarker
		{
			get => (LineSeries) GetValue(FakeGuideMarkerProperty);
			set => SetValue(FakeGuideMarkerProperty, value);
		}

		#endregion

		#region Guides

		/// <summary>
		/// Extra series supplied from outside; the default empty list is one instance shared by
		/// every control. Changes are compared against the old value and applied to the model in
		/// onGuidesPropertyChanged.
		/// </summary>
		public static readonly DependencyProperty GuidesProperty =
			DependencyProperty.Register("Guides", typeof(IEnumerable<Series>), typeof(CtrlProfileSweeper),
				new FrameworkPropertyMetadata(
					new List<Series>(),
					(s, e) => { (s as CtrlProfileSweeper).onGuidesPropertyChanged(e); }));

		public IEnumerable<Series> Guides
		{
			get => (IEnumerable<Series>) GetValue(GuidesProperty);
			set => SetValue(GuidesProperty, value);
		}

		/// <summary>
		/// Uses set difference through Except, so a series present in both lists stays in place and
		/// duplicates collapse. Removed series are unselected and detached. Added ones go to index
		/// 0, so they are drawn beneath the profile's own series. Before the model exists nothing
		/// happens here; RefreshChartModel adds the current Guides when it builds the model.
		/// </summary>
		private void onGuidesPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			if (ProfileModel != null)
			{
				var oldValue = e.OldValue as IEnumerable<Series> ?? new List<Series>();
				var newValue = e.NewValue as IEnumerable<Series> ?? new List<Series>();

				var removedList = oldValue.Except(newValue);
				var addedList = newValue.Except(oldValue);

				foreach (var s in removedList)
				{
					s.Unselect();
					ProfileModel.Series.Remove(s);
					s.Unselect();
				}

				foreach (var s in addedList) ProfileModel.Series.Insert(0, s);

				ProfileModel.InvalidatePlot(true);
			}
		}

		#endregion

		#region Annotations

		/// <summary>
		/// Extra annotations supplied from outside; the default empty list is one instance shared
		/// by every control.
		/// </summary>
		public static readonly DependencyProperty AnnotationsProperty =
			DependencyProperty.Register("Annotations", typeof(List<Annotation>), typeof(CtrlProfileSweeper),
				new FrameworkPropertyMetadata(
					new List<Annotation>(),
					OnAnnotationsPropertyChanged));

		public List<Annotation> Annotations
		{
			get => (List<Annotation>) GetValue(AnnotationsProperty);
			set => SetValue(AnnotationsProperty, value);
		}

		/// <summary>
		/// Applies the same old-versus-new comparison as Guides, using the RemoveAll and AddAll
		/// helpers on the model's annotation list. It then resets the axes, redraws and applies the
		/// usual zoom-out. Does nothing until the model exists.
		/// </summary>
		public static void OnAnnotationsPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var control = (CtrlProfileSweeper) d;
			if (control.ProfileModel != null)
			{
				var oldValue = e.OldValue as List<Annotation> ?? new List<Annotation>();
				var newValue = e.NewValue as List<Annotation> ?? new List<Annotation>();

				var removedList = oldValue.Except(newValue);
				var addedList = newValue.Except(oldValue);

				control.ProfileModel.Annotations.RemoveAll(removedList);
				control.ProfileModel.Annotations.AddAll(addedList);

				control.ProfileModel.ResetAllAxes();
				control.ProfileModel.InvalidatePlot(false);
				control.ProfileModel.ZoomAllAxes(ZOOMRATE);
			}
		}

		#endregion

		#region DP RightBezierProfileLine

		public static readonly DependencyProperty RightBezierProfileLineProperty =
			DependencyProperty.Register("RightBezierProfileLine", typeof(LineSeries), typeof(CtrlProfileSweeper),
				new UIPropertyMetadata(null));

		public LineSeries RightBezierProfileLine
		{
			get => (LineSeries) GetValue(RightBezierProfileLineProperty);
			set => SetValue(RightBezierProfileLineProperty, value);
		}

		#endregion

		#region DP SelectedNode

		/// <summary>
		/// Typed as object because it can hold a SweepNode, a SweepBatter from the profile, a
		/// temporary SweepNode from updateSelectedNodeStates, or null. Every user tests the type
		/// before use.
		/// </summary>
		public static readonly DependencyProperty SelectedNodeProperty =
			DependencyProperty.Register("SelectedNode", typeof(object), typeof(CtrlProfileSweeper),
				new PropertyMetadata(null));

		public object SelectedNode
		{
			get => GetValue(SelectedNodeProperty);
			set => SetValue(SelectedNodeProperty, value);
		}

		#endregion

		#region DP SelectedNodeAnnotation

		/// <summary>
		/// Pink marker that drawSelectedNodeAnnotation places over the selected SweepNode.
		/// </summary>
		public static readonly DependencyProperty SelectedNodeAnnotationProperty =
			DependencyProperty.Register("SelectedNodeAnnotation", typeof(PointAnnotation), typeof(CtrlProfileSweeper),
				new UIPropertyMetadata(null));

		public PointAnnotation SelectedNodeAnnotation
		{
			get => (PointAnnotation) GetValue(SelectedNodeAnnotationProperty);
			set => SetValue(SelectedNodeAnnotationProperty, value);
		}

		#endregion

		#region DP LeftBatterFillAnnotation

		/// <summary>
		/// Arrow from the first node along the left fill slope; dragging its tip changes
		/// BatterLeft.Fill.
		/// </summary>
		public static readonly DependencyProperty LeftBatterFillAnnotationProperty =
			DependencyProperty.Register("LeftBatterFillAnnotation", typeof(ArrowAnnotation), typeof(CtrlProfileSweeper),
				new UIPropertyMetadata(null));

		public ArrowAnnotation LeftBatterFillAnnotation
		{
			get => (ArrowAnnotation) GetValue(LeftBatterFillAnnotationProperty);
			set => SetValue(LeftBatterFillAnnotationProperty, value);
		}

		#endregion

		#region DP LeftBatterCutAnnotation

		/// <summary>
		/// Arrow from the first node along the left cut slope; dragging its tip changes
		/// BatterLeft.Cut.
		/// </summary>
		public static readonly DependencyProperty LeftBatterCutAnnotationProperty =
			DependencyProperty.Register("LeftBatterCutAnnotation", typeof(ArrowAnnotation), typeof(CtrlProfileSweeper),
				new UIPropertyMetadata(null));

		public ArrowAnnotation LeftBatterCutAnnotation
		{
			get => (ArrowAnnotation) GetValue(LeftBatterCutAnnotationProperty);
			set => SetValue(LeftBatterCutAnnotationProperty, value);
		}

		#endregion

		#region DP RightBatterFillAnnotation

		/// <summary>
		/// Arrow from the last node along the right fill slope; dragging its tip changes
		/// BatterRight.Fill.
		/// </summary>
		public static readonly DependencyProperty RightBatterFillAnnotationProperty =
			DependencyProperty.Register("RightBatterFillAnnotation", typeof(ArrowAnnotation), typeof(CtrlProfileSweeper),
				new UIPropertyMetadata(null));

		public ArrowAnnotation RightBatterFillAnnotation
		{
			get => (ArrowAnnotation) GetValue(RightBatterFillAnnotationProperty);
			set => SetValue(RightBatterFillAnnotationProperty, value);
		}

		#endregion

		#region DP RightBatterCutAnnotation

		/// <summary>
		/// Arrow from the last node along the right cut slope; dragging its tip changes
		/// BatterRight.Cut.
		/// </summary>
		public static readonly DependencyProperty RightBatterCutAnnotationProperty =
			DependencyProperty.Register("RightBatterCutAnnotation", typeof(ArrowAnnotation), typeof(CtrlProfileSweeper),
				new UIPropertyMetadata(null));

		public ArrowAnnotation RightBatterCutAnnotation
		{
			get => (ArrowAnnotation) GetValue(RightBatterCutAnnotationProperty);
			set => SetValue(RightBatterCutAnnotationProperty, value);
		}

		#endregion

		#region DP CrossSectionControlPanelIsVisible

		public static readonly DependencyProperty CrossSectionControlPanelIsVisibleProperty =
			DependencyProperty.Register("CrossSectionControlPanelIsVisible", typeof(bool), typeof(CtrlProfileSweeper),
				new PropertyMetadata(false, OnCrossSectionControlPanelIsVisiblePropertyChanged));

		public bool CrossSectionControlPanelIsVisible
		{
			get => (bool) GetValue(CrossSectionControlPanelIsVisibleProperty);
			set => SetValue(CrossSectionControlPanelIsVisibleProperty, value);
		}

		/// <summary>
		/// Showing the panel widens the right grid column to 200, refreshes the chart and clears
		/// the selection. Hiding it collapses the column to 0, drops the selected node and removes
		/// the handle lines without a redraw.
		/// </summary>
		public static void OnCrossSectionControlPanelIsVisiblePropertyChanged(DependencyObject d,
			DependencyPropertyChangedEventArgs e)
		{
			var control = (CtrlProfileSweeper) d;
			if ((bool) e.NewValue)
			{
				control.columnDefinitionRight.Width = new GridLength(200);
				control.RefreshChartModel();
				control.DeselectAllNodes();
			}
			else
			{
				control.columnDefinitionRight.Width = new GridLength(0);
				control.SelectedNode = null;
				control.clearBeziers();
			}
		}

		#endregion

		#region DP CutFillVisible

		public static readonly DependencyProperty CutFillVisibleProperty =
			DependencyProperty.Register("CutFillVisible", typeof(bool), typeof(CtrlProfileSweeper),
				new PropertyMetadata(true));

		public bool CutFillVisible
		{
			get => (bool) GetValue(CutFillVisibleProperty);
			set => SetValue(CutFillVisibleProperty, value);
		}

		#endregion

		#region DP PlotIsClickable

		public static readonly DependencyProperty PlotIsClickableProperty =
			DependencyProperty.Register("PlotIsClickable", typeof(bool), typeof(CtrlProfileSweeper),
				new PropertyMetadata(false));

		public bool PlotIsClickable
		{
			get => (bool) GetValue(PlotIsClickableProperty);
			set => SetValue(PlotIsClickableProperty, value);
		}

		#endregion

		#region DP Lock1To1Aspect

		public static readonly DependencyProperty Lock1To1AspectProperty =
			DependencyProperty.Register("Lock1To1Aspect", typeof(bool), typeof(CtrlProfileSweeper),
				new PropertyMetadata(true, OnLock1To1AspectPropertyChanged));

		public bool Lock1To1Aspect
		{
			get => (bool) GetValue(Lock1To1AspectProperty);
			set => SetValue(Lock1To1AspectProperty, value);
		}

		/// <summary>
		/// Cartesian keeps one data unit the same screen length on both axes, while XY scales each
		/// axis on its own. The chart is refreshed so the axes are reset under the new mode.
		/// </summary>
		public static void OnLock1To1AspectPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var bNewValue = (bool) e.NewValue;

			if (d is CtrlProfileSweeper ctrlProfileSweeper && ctrlProfileSweeper.ProfileModel != null)
			{
				ctrlProfileSweeper.ProfileModel.PlotType =
					bNewValue ? PlotType.Cartesian : PlotType.XY;

				ctrlProfileSweeper.RefreshChartModel();
			}
		}

		#endregion

		#region DP NodeMovedX

		/// <summary>
		/// Running total of horizontal shifts made with the shift buttons; shiftButton_Click sets
		/// it back to zero.
		/// </summary>
		public static readonly DependencyProperty NodeMovedXProperty =
			DependencyProperty.Register("NodeMovedX", typeof(double), typeof(CtrlProfileSweeper),
				new PropertyMetadata((double) 0));

		public double NodeMovedX
		{
			get => (double) GetValue(NodeMovedXProperty);
			set => SetValue(NodeMovedXProperty, value);
		}

		#endregion

		#region DP Variable NodeMovedY

		/// <summary>
		/// Running total of vertical shifts made with the shift buttons; shiftButton_Click sets it
		/// back to zero.
		/// </summary>
		public static readonly DependencyProperty NodeMovedYProperty =
			DependencyProperty.Register("NodeMovedY", typeof(double), typeof(CtrlProfileSweeper),
				new PropertyMetadata((double) 0));

		public double NodeMovedY
		{
			get => (double) GetValue(NodeMovedYProperty);
			set => SetValue(NodeMovedYProperty, value);
		}

		#endregion

		/// <summary>
		/// Builds the chart once, on first load, then unsubscribes.
		/// </summary>
		private void onLoaded(object sender, RoutedEventArgs args)
		{
			RefreshChartModel();
			Loaded -= onLoaded;
		}

		/// <summary>
		/// Vertical guideline annotations currently on the chart; updateGuideLines keeps the
		/// profile's Guidelines in step with this list.
		/// </summary>
		public List<LineAnnotation> Guidelines { get; set; } = new List<LineAnnotation>();

		/// <summary>
		/// Builds the PlotModel on the first call only. Every call, including the first, then
		/// deselects all nodes (which redraws the section), resets and zooms the axes, and places
		/// the batter arrows. The handlers below capture the local series and the drag indices, so
		/// each drag's state belongs to this model.
		/// </summary>
		public void RefreshChartModel()
		{
			if (ProfileModel == null)
			{
				var model = new PlotModel
				{
					PlotMargins = new OxyThickness(0, 0, 0, 0),
					PlotAreaBorderThickness = new OxyThickness(0, 0, 0, 0),
					PlotType = Lock1To1Aspect ? PlotType.Cartesian : PlotType.XY
				};

				// Vertical axis. Labels convert the value from metres into the chosen length unit,
				// rounded to two decimals. The 0.25 padding adds a quarter of the data range above
				// and below.
				var leftAxis = new LinearAxis
				{
					PositionAtZeroCrossing = true,
					AxislineStyle = LineStyle.Solid,
					TickStyle = TickStyle.Crossing,

					MaximumPadding = 0.25,
					MinimumPadding = 0.25,
					LabelFormatter =
						y => Math.Round(Units.Meters2ChosenLengthUnits(y), 2) +
									   Units.CurrentLengthUnitAbbreviation()
				};

				// Horizontal axis with the same unit labels and only 4% padding on each side.
				var bottomAxis = new LinearAxis
				{
					Position = AxisPosition.Bottom,
					PositionAtZeroCrossing = true,
					AxislineStyle = LineStyle.Solid,
					TickStyle = TickStyle.Crossing,

					MaximumPadding = 0.04,
					MinimumPadding = 0.04,
					LabelFormatter =
						x => Math.Round(Units.Meters2ChosenLengthUnits(x), 2) +
									   Units.CurrentLengthUnitAbbreviation()
				};

				// Every pan or zoom recomputes the batter arrows, because their length is fixed in
				// screen pixels and has to be worked out again in data coordinates.
				leftAxis.AxisChanged += (s, e) => { setBatterArrows(); };
				bottomAxis.AxisChanged += (s, e) => { setBatterArrows(); };

				model.Axes.Add(leftAxis);
				model.Axes.Add(bottomAxis);

				var waterSeries = new List<AreaSeries>();

				// One water area. drawSectionOnPlot fills WaterSeries[i] from WaterShapes[i] only
				// for indices both lists have.
				for (var i = 0; i < 1; i++)
					waterSeries.Add(new AreaSeries
					{
						Fill = OxyColor.FromAColor(64, OxyColors.Aqua),
						LineStyle = LineStyle.Solid,
						StrokeThickness = 2,
						Color = OxyColor.FromAColor(128, OxyColors.Aqua),
						Color2 = OxyColor.FromAColor(128, OxyColors.Brown)
					});

				var breachedSeries = new List<AreaSeries>();

				// Three breach areas, with the same colour scheme as water but orange.
				for (var i = 0; i < 3; i++)
					breachedSeries.Add(new AreaSeries
					{
						Fill = OxyColor.FromAColor(64, OxyColors.Orange),
						LineStyle = LineStyle.Solid,
						StrokeThickness = 2,
						Color = OxyColor.FromAColor(128, OxyColors.Orange),
						Color2 = OxyColor.FromAColor(128, OxyColors.Brown)
					});

				// Starting text and position only; drawSectionOnPlot moves it to the water shape
				// on each redraw.
				var texAnnotation = new TextAnnotation
				{
					Text = SelectedSweepProfile?.WaterAnnotation,
					TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Center,
					TextVerticalAlignment = OxyPlot.VerticalAlignment.Middle,
					TextPosition = new DataPoint(-4, -0.1),
					TextColor = OxyColors.Navy,
					StrokeThickness = 0,
					Background = OxyColor.FromAColor(128, OxyColors.AliceBlue)
				};

				WaterAnnotation = texAnnotation;

				// Node markers: blue circles on a transparent line. The xWithUnit and yWithUnit
				// placeholders in the label and tracker strings are resolved against the items
				// that drawSectionOnPlot supplies through ItemsSource.
				var pointSeries = new LineSeries
				{
					Title = "Section Line",
					Color = OxyColors.Transparent,
					MarkerType = MarkerType.Circle,
					MarkerSize = 6,
					MarkerStroke = OxyColors.White,
					MarkerFill = OxyColors.Blue,
					MarkerStrokeThickness = 1.5,
					LabelFormatString = "{yWithUnit}",
					RenderInLegend = false,
					TrackerFormatString = "Section\nX={xWithUnit}\nY={yWithUnit}"
				};

				//Add draggable nodes
				var leftBezier = new LineSeries
				{
					Color = OxyColors.Red,
					MarkerType = MarkerType.Square,
					MarkerSize = 4,
					MarkerStroke = OxyColors.White,
					MarkerFill = OxyColors.Red,
					MarkerStrokeThickness = 1,
					TrackerFormatString = "Move Handle"
				};
				// Same look as the left handle line; which handles it shows is decided by
				// showBeziers.
				var centerBezier = new LineSeries
				{
					Color = OxyColors.Red,
					MarkerType = MarkerType.Square,
					MarkerSize = 4,
					MarkerStroke = OxyColors.White,
					MarkerFill = OxyColors.Red,
					MarkerStrokeThickness = 1,
					TrackerFormatString = "Move Handle"
				};
				// Same look again, for the node after the selected one.
				var rightBezier = new LineSeries
				{
					Color = OxyColors.Red,
					MarkerType = MarkerType.Square,
					MarkerSize = 4,
					MarkerStroke = OxyColors.White,
					MarkerFill = OxyColors.Red,
					MarkerStrokeThickness = 1,
					TrackerFormatString = "Move Handle"
				};

				//This is the thick blue line that connects your points into the profile
				var lineSeries = new LineSeries
				{
					Color = OxyColors.Blue,
					TrackerFormatString = "Section\nX={xWithUnit}\nY={yWithUnit}"
				};

				// Dark red dot showing where a click would add a node; model.MouseMove fills it.
				var addingPositionMarker = new LineSeries
				{
					MarkerType = MarkerType.Circle,
					MarkerSize = 4,
					MarkerFill = OxyColors.DarkRed,
					MarkerStrokeThickness = 1
				};

				// Transparent series holding the single point (0, 0), which keeps the origin
				// inside the auto-ranged axes.
				var stupidRandomSeriesWithAPoint = new LineSeries
				{
					Color = OxyColors.Transparent
				};
				stupidRandomSeriesWithAPoint.Points.Add(new DataPoint(0, 0));
				// Empty here; published as FakeGuideMarker and filled by updateGuideLines.
				var stupidRandomSeriesWithAPointToo = new LineSeries
				{
					Color = OxyColors.Transparent
				};

				//Register to the properties
				PointSeries = pointSeries;
				// Publishing the local objects through the dependency properties lets the other
				// methods reach them; the handlers below use the locals directly.
				MainLineSeries = lineSeries;
				WaterSeries = waterSeries;
				BreachedSeries = breachedSeries;
				LeftBezierProfileLine = leftBezier;
				CenterBezierProfileLine = centerBezier;
				RightBezierProfileLine = rightBezier;
				AddingPositionMarker = addingPositionMarker;
				FakeGuideMarker = stupidRandomSeriesWithAPointToo;

				#region Events

				#region Adding new nodes

				// Inserts a node at the snap marker. The click is ignored if it is a double click,
				// if it lands on an existing node, or if it falls within 10 pixels of a Bezier
				// marker, since a click there belongs to the handle.
				addingPositionMarker.MouseDown += (s, e) =>
				{
					//Only if left mouse is pressed
					if (e.ChangedButton == OxyMouseButton.Left)
					{
						// OxyPlot reports the hit index as a double. Rounding gives the point
						// index in the marker series, which holds at most one point.
						var selectedIndex = (int) Math.Round(e.HitTestResult.Index);
						var selectedPoint = addingPositionMarker.Points[selectedIndex];

						//check if a bezier node was taking the mouse click
						var bezierLinesToCheck = new List<LineSeries> {leftBezier, centerBezier, rightBezier};
						foreach (var bezierLineToCheck in bezierLinesToCheck)
						{
							for (var index = 0; index < bezierLineToCheck.Points.Count; index++)
								if ((bezierLineToCheck.Transform(bezierLineToCheck.Points[index]) - e.Position).Length <
									10)
									return;
						}

						//check if we are at an existing node point
						if (getIndexFromProfilePoints(selectedPoint) == -1 && e.ClickCount != 2)
						{
							// The new node goes after the last node left of the click.
							// getIndexToInsertNode gives -1 when that node's location cannot be
							// matched exactly, and then nothing is added.
							var index = getIndexToInsertNode(selectedPoint.X);
							if (index != -1) addNewNode(index, selectedPoint.X);
						}
					}
				};

				#endregion

				#region Bezier Left

				// Index of the left-line point being dragged, or -1 when idle; shared by the three
				// handlers below.
				var indexOfPointToMoveBezierLeft = -1;
				leftBezier.MouseDown += (s, e) =>
				{
					if (e.ChangedButton == OxyMouseButton.Left)
					{
						var hoverOverIndex = (int) Math.Round(e.HitTestResult.Index);
						// Only the handle at index 2 is draggable, and only if the press is within
						// 10 pixels of it; indices 0 and 1 are the node itself.
						if (hoverOverIndex != 2) return;
						if ((leftBezier.Transform(leftBezier.Points[hoverOverIndex]) - e.Position).Length < 10)
							indexOfPointToMoveBezierLeft = hoverOverIndex;
						// Marking the press as handled makes OxyPlot route the following MouseMove
						// and MouseUp to this series.
						e.Handled = true;
					}
					else if (e.ChangedButton == OxyMouseButton.Right)
					{
						if ((int) Math.Round(e.HitTestResult.Index) != 2) return;
						// A right-click on the handle turns the curve to the right of the previous
						// node into a straight line.
						setStraightLine(leftBezier.Points[1], true);
					}

					drawSectionOnPlot();
				};

				// Points[1] is the node that owns this handle. The handle's X is clamped between
				// that node and the next one, then written to both the plotted point and the
				// curve's HandleLeft.
				leftBezier.MouseMove += (s, e) =>
				{
					if (indexOfPointToMoveBezierLeft >= 0 && leftBezier.Points.Count > 0)
					{
						leftBezier.Points[indexOfPointToMoveBezierLeft] = leftBezier.InverseTransform(e.Position);
						var profileIndex = getIndexFromProfilePoints(leftBezier.Points[1]);

						var point = checkMovedHandlePosition(profileIndex, leftBezier.Points[indexOfPointToMoveBezierLeft],
							true);
						leftBezier.Points[indexOfPointToMoveBezierLeft] = convertToDataPoint(point);
						// If the right curve is not already a constrained Bezier, a new one
						// between the node and its neighbour is built with the moved handle and
						// swapped in through ReplaceWith. updateSelectedNodeStates then re-raises
						// SelectedNode so bound controls show the new curve type.
						var curve = SelectedSweepProfile.Nodes[profileIndex].CurveRight as BezierCurveConstrained;
						if (curve != null)
						{
							curve.HandleLeft = point;
						}
						else
						{
							var newCurve =
								new BezierCurveConstrained(SelectedSweepProfile.Nodes[profileIndex],
									SelectedSweepProfile.Nodes[profileIndex + 1])
								{
									HandleLeft = point
								};
							SelectedSweepProfile.Nodes[profileIndex].CurveRight.ReplaceWith(newCurve);
							updateSelectedNodeStates();
						}

						drawSectionOnPlot();
						e.Handled = true;
					}
				};

				// Ends the drag and restores the line style; the curve has already been updated
				// during the moves.
				leftBezier.MouseUp += (s, e) =>
				{
					indexOfPointToMoveBezierLeft = -1;
					leftBezier.LineStyle = LineStyle.Solid;
					model.InvalidatePlot(false);
					e.Handled = true;
				};

				#endregion

				#region Bezier Center

				// Index of the centre-line point being dragged, or -1 when idle.
				var indexOfPointToMoveBezierCenter = -1;

				centerBezier.MouseDown += (s, e) =>
				{
					if (e.ChangedButton == OxyMouseButton.Left)
					{
						var hoverOverIndex = (int) Math.Round(e.HitTestResult.Index);
						// Odd index 1 is the node itself, so only indices 0 and 2 are handles.
						if (hoverOverIndex % 2 == 1) return;
						if ((centerBezier.Transform(centerBezier.Points[hoverOverIndex]) - e.Position).Length < 10)
							indexOfPointToMoveBezierCenter = hoverOverIndex;
						e.Handled = true;
					}
					else if (e.ChangedButton == OxyMouseButton.Right)
					{
						var hoverOverIndex = (int) Math.Round(e.HitTestResult.Index);
						if (hoverOverIndex % 2 == 1) return;
						// Index 2 is the handle of the node's right curve and index 0 that of its
						// left curve. The first node has no left curve and the last has no right
						// curve, so those right-clicks return before anything changes.
						var switchLeft = hoverOverIndex != 0;
						var clickedNodeIndex = getIndexFromProfilePoints(centerBezier.Points[1]);
						if (clickedNodeIndex == 0 && !switchLeft ||
							clickedNodeIndex == SelectedSweepProfile.Nodes.Count - 1 && switchLeft)
							return;
						setStraightLine(centerBezier.Points[1], switchLeft);
					}

					drawSectionOnPlot();
				};

				centerBezier.MouseMove += (s, e) =>
				{
					if (indexOfPointToMoveBezierCenter >= 0 && centerBezier.Points.Count > 0)
					{
						centerBezier.Points[indexOfPointToMoveBezierCenter] = centerBezier.InverseTransform(e.Position);
						var profileIndex = getIndexFromProfilePoints(centerBezier.Points[1]);

						// When switchLeft is true the dragged handle is index 2, the right curve's
						// HandleLeft, clamped between this node and the next. Otherwise it is the
						// left curve's HandleRight, clamped between the previous node and this
						// one.
						var switchLeft = indexOfPointToMoveBezierCenter != 0;

						var point = checkMovedHandlePosition(profileIndex,
							centerBezier.Points[indexOfPointToMoveBezierCenter], switchLeft);
						centerBezier.Points[indexOfPointToMoveBezierCenter] = convertToDataPoint(point);

						if (switchLeft)
						{
							var curve = SelectedSweepProfile.Nodes[profileIndex].CurveRight as BezierCurveConstrained;
							if (curve != null)
							{
								curve.HandleLeft = point;
							}
							else
							{
								var newCurve =
									new BezierCurveConstrained(SelectedSweepProfile.Nodes[profileIndex],
										SelectedSweepProfile.Nodes[profileIndex + 1])
									{
										HandleLeft = point
									};
								SelectedSweepProfile.Nodes[profileIndex].CurveRight.ReplaceWith(newCurve);
								updateSelectedNodeStates();
							}
						}
						else
						{
							var curve = SelectedSweepProfile.Nodes[profileIndex].CurveLeft as BezierCurveConstrained;
							if (curve != null)
							{
								curve.HandleRight = point;
							}
							else
							{
								var newCurve =
									new BezierCurveConstrained(SelectedSweepProfile.Nodes[profileIndex - 1],
										SelectedSweepProfile.Nodes[profileIndex])
									{
										HandleRight = point
									};
								SelectedSweepProfile.Nodes[profileIndex].CurveLeft.ReplaceWith(newCurve);
								updateSelectedNodeStates();
							}
						}

						drawSectionOnPlot();
						e.Handled = true;
					}
				};

				centerBezier.MouseUp += (s, e) =>
				{
					indexOfPointToMoveBezierCenter = -1;
					centerBezier.LineStyle = LineStyle.Solid;
					model.InvalidatePlot(false);
					e.Handled = true;
				};

				#endregion

				#region Bezier Right

				// Index of the right-line point being dragged, or -1 when idle.
				var indexOfPointToMoveBezierRight = -1;

				rightBezier.MouseDown += (s, e) =>
				{
					if (e.ChangedButton == OxyMouseButton.Left)
					{
						var hoverOverIndex = (int) Math.Round(e.HitTestResult.Index);
						// Only index 0 is draggable: the handle on the left curve of the node
						// after the selected one.
						if (hoverOverIndex != 0) return;
						if ((rightBezier.Transform(rightBezier.Points[hoverOverIndex]) - e.Position).Length < 10)
							indexOfPointToMoveBezierRight = hoverOverIndex;
						e.Handled = true;
					}
					else if (e.ChangedButton == OxyMouseButton.Right)
					{
						if ((int) Math.Round(e.HitTestResult.Index) != 0) return;
						setStraightLine(rightBezier.Points[1], false);
					}

					drawSectionOnPlot();
				};

				rightBezier.MouseMove += (s, e) =>
				{
					if (indexOfPointToMoveBezierRight >= 0 && rightBezier.Points.Count > 0)
					{
						rightBezier.Points[indexOfPointToMoveBezierRight] = rightBezier.InverseTransform(e.Position);
						// Points[1] is the node after the selected one. Its left curve's
						// HandleRight is moved, with X clamped between the node before it and the
						// node itself.
						var profileIndex = getIndexFromProfilePoints(rightBezier.Points[1]);
						var point = checkMovedHandlePosition(profileIndex, rightBezier.Points[indexOfPointToMoveBezierRight],
							false);
						rightBezier.Points[indexOfPointToMoveBezierRight] = convertToDataPoint(point);
						var movedCurve = SelectedSweepProfile.Nodes[profileIndex].CurveLeft as BezierCurveConstrained;
						if (movedCurve != null)
						{
							movedCurve.HandleRight = point;
						}
						else
						{
							var newCurve =
								new BezierCurveConstrained(SelectedSweepProfile.Nodes[profileIndex - 1],
									SelectedSweepProfile.Nodes[profileIndex])
								{
									HandleRight = point
								};
							SelectedSweepProfile.Nodes[profileIndex].CurveLeft.ReplaceWith(newCurve);
							updateSelectedNodeStates();
						}

						drawSectionOnPlot();
						e.Handled = true;
					}
				};

				rightBezier.MouseUp += (s, e) =>
				{
					indexOfPointToMoveBezierRight = -1;
					rightBezier.LineStyle = LineStyle.Solid;
					model.InvalidatePlot(false);
					e.Handled = true;
				};

				#endregion

				#region Normal Nodes

				// Index of the node being dragged, or -1 when idle.
				var indexOfPointToMove = -1;
				pointSeries.MouseDown += (s, e) =>
				{
					// Clearing first means the assignment below always counts as a change, even
					// when the same node is clicked again.
					SelectedNode = null;
					var actualIndex = (int) Math.Round(e.HitTestResult.Index);
					if (e.ChangedButton == OxyMouseButton.Left)
					{
						//Only register the mouse up if it's in range of the point
						if ((pointSeries.Transform(pointSeries.Points[actualIndex]) - e.Position).Length < 5)
						{
							// A drag starts only within 5 pixels of the node's marker.
							indexOfPointToMove = actualIndex;
							//Register delta of movement, so it doesn't snap
							_deltaOfPointToMove = e.HitTestResult.NearestHitPoint - e.Position;
						}

						// The clicked node is selected and its handles shown even when the press
						// was too far away to start a drag. showBeziers takes the index of the
						// node before it.
						SelectedNode = SelectedSweepProfile.Nodes[actualIndex];
						showBeziers((int) Math.Round(e.HitTestResult.Index) - 1);
						// Dash-dot marks the main line as being edited until MouseUp restores it.
						lineSeries.LineStyle = LineStyle.DashDot;
						e.Handled = true;
					}
					else if (e.ChangedButton == OxyMouseButton.Right)
					{
						//Don't allow the deletion of end nodes
						if (actualIndex != 0 && actualIndex != pointSeries.Points.Count - 1)
						{
							// This handler leaves the first and last nodes in place, so the
							// profile keeps its two end nodes.
							SelectedSweepProfile.RemoveNode(actualIndex);
							clearBeziers();
							drawSectionOnPlot();
						}

						// Left unhandled so the right-click goes on to other handlers.
						e.Handled = false;
					}
				};
				pointSeries.MouseMove += (s, e) =>
				{
					if (indexOfPointToMove >= 0)
					{
						//Minimum movable should be on the line before starting point
						var minimumMovableAvailable = indexOfPointToMove == 0
							? double.MinValue
							: pointSeries.Points[indexOfPointToMove - 1].X;
						//Maximum movable should be on next line, and the end
						var maximumMovableAvailable = indexOfPointToMove == pointSeries.Points.Count - 1
							? double.MaxValue
							: pointSeries.Points[indexOfPointToMove + 1].X;

						//Do the delta shifting so it doesn't snap
						var draggedTo = pointSeries.InverseTransform(e.Position + _deltaOfPointToMove);
						// Each node stays between its neighbours' X positions. For example, with
						// neighbours at X = 2 and X = 6, a drag to X = 7 gives X = 6. The first
						// and last nodes can move outward without limit, and Y is never limited.
						var draggedToX = draggedTo.X;

						//Baically restrict the movement in the X axis
						if (draggedToX > maximumMovableAvailable) draggedToX = maximumMovableAvailable;
						if (draggedToX < minimumMovableAvailable) draggedToX = minimumMovableAvailable;

						//The beziers remember their relative position to points, there is left over state from like our selected node..
						//so let's record where the selected node was so we can select it
						int beziersSelectedNodeIndex = 0;
						// Handles are found by exact node position. The index of the node they
						// belong to must therefore be read before the dragged node's Location
						// changes, or the lookup would fail.
						if (CenterBezierProfileLine.Points.Count != 0)
							beziersSelectedNodeIndex = getIndexFromProfilePoints(CenterBezierProfileLine.Points[1]);

						// Both the plotted point and the node's Location are updated.
						// drawSectionOnPlot then rebuilds every plotted point from the Locations.
						pointSeries.Points[indexOfPointToMove] = new DataPoint(draggedToX, draggedTo.Y);
						SelectedSweepProfile.Nodes[indexOfPointToMove].Location = new Point(draggedToX, draggedTo.Y);
						//Re-assign the bezier handles of that point so we get correct positioning since the points shifted
						if (CenterBezierProfileLine.Points.Count != 0) showBeziers(beziersSelectedNodeIndex - 1);
						e.Handled = true;
						drawSectionOnPlot();
					}
				};

				// Ends the node drag, restores the solid main line and clears the drag offset.
				pointSeries.MouseUp += (s, e) =>
				{
					indexOfPointToMove = -1;
					lineSeries.LineStyle = LineStyle.Solid;
					model.InvalidatePlot(false);
					e.Handled = true;
					_deltaOfPointToMove = new ScreenVector(0, 0);
				};

				#endregion

				#region Batter arrows

				// Created here and added to the model; drawSelectedNodeAnnotation moves it and
				// decides whether it is shown.
				var selectedNodeAnnotation = new PointAnnotation
				{
					Shape = MarkerType.Circle,
					Fill = OxyColors.Pink
				};
				SelectedNodeAnnotation = selectedNodeAnnotation; //Register here

				var leftBatterFill = new ArrowAnnotation
				{
					Color = _originalArrowColor,
					TextColor = _originalArrowColor
				};
				LeftBatterFillAnnotation = leftBatterFill;

				// Set by the left fill and left cut MouseDown handlers and read by both of their
				// MouseMove handlers.
				var moveEndPointLeft = false;
				leftBatterFill.MouseDown += (s, e) =>
				{
					if (e.ChangedButton == OxyMouseButton.Left)
					{
						// A hit on index 1 does not start a drag; any other index does. The left
						// batter becomes the selection either way.
						moveEndPointLeft = e.HitTestResult.Index != 1; //Only do if we are grabbing the first point
						if (moveEndPointLeft)
						{
							leftBatterFill.Color = OxyColors.Red;
							leftBatterFill.TextColor = OxyColors.Red;
							//Do the same as the other one
							_deltaOfPointToMove = e.HitTestResult.NearestHitPoint - e.Position;
							e.Handled = true;
						}

						SelectedNode = SelectedSweepProfile.BatterLeft;
					}
				};
				leftBatterFill.MouseMove += (s, e) =>
				{
					if (moveEndPointLeft)
					{
						// The pointer is kept left of and below the first node, so the fill arrow
						// points down and outward. AngleCalcs gives a direction in degrees from
						// the clamped point and the arrow start. Its negation is stored as
						// BatterLeft.Fill, and setBatterArrows redraws all four arrows from the
						// stored values.
						var selectedPoint = leftBatterFill.InverseTransform(e.Position + _deltaOfPointToMove);
						var otherPoint = pointSeries.Points[0];

						var x = Math.Min(selectedPoint.X, otherPoint.X);
						var y = Math.Min(selectedPoint.Y, otherPoint.Y);

						var angle = AngleCalcs.GetVectorDirectionsInDegree(new Point(x, y), convertToPoint(leftBatterFill.StartPoint));

						SelectedSweepProfile.BatterLeft.Fill = -angle;
						setBatterArrows();
						ProfileModel.InvalidatePlot(false);
						e.Handled = true;
					}
				};
				leftBatterFill.MouseUp += batterArrow_MouseUp;

				// Starts green, which is also _originalArrowColor, so mouse up returns it to the
				// same colour.
				var leftBatterCut = new ArrowAnnotation
				{
					Color = OxyColors.Green,
					TextColor = _originalArrowColor
				};
				LeftBatterCutAnnotation = leftBatterCut;

				leftBatterCut.MouseDown += (s, e) =>
				{
					if (e.ChangedButton == OxyMouseButton.Left)
					{
						moveEndPointLeft = e.HitTestResult.Index != 1; //Only do if we are grabbing the first point
						if (moveEndPointLeft)
						{
							leftBatterCut.Color = OxyColors.Red;
							leftBatterCut.TextColor = OxyColors.Red;
							//Do the same as the other one
							_deltaOfPointToMove = e.HitTestResult.NearestHitPoint - e.Position;
							e.Handled = true;
						}

						SelectedNode = SelectedSweepProfile.BatterLeft;
					}
				};

				leftBatterCut.MouseMove += (s, e) =>
				{
					if (moveEndPointLeft)
					{
						// Same as the fill drag, but the pointer is kept left of and above the
						// first node, so the cut arrow points up and outward.
						var selectedPoint = leftBatterCut.InverseTransform(e.Position + _deltaOfPointToMove);
						var otherPoint = pointSeries.Points[0];

						var x = Math.Min(selectedPoint.X, otherPoint.X);
						var y = Math.Max(selectedPoint.Y, otherPoint.Y);

						var angle = AngleCalcs.GetVectorDirectionsInDegree(new Point(x, y), convertToPoint(leftBatterCut.StartPoint));

						SelectedSweepProfile.BatterLeft.Cut = -angle;
						setBatterArrows();
						ProfileModel.InvalidatePlot(false);
						e.Handled = true;
					}
				};
				leftBatterCut.MouseUp += batterArrow_MouseUp;

				var rightBatterFill = new ArrowAnnotation
				{
					Color = OxyColors.Green,
					TextColor = _originalArrowColor
				};
				RightBatterFillAnnotation = rightBatterFill;

				// Set by the right fill and right cut MouseDown handlers and read by both of their
				// MouseMove handlers.
				var moveEndPointRight = false;
				rightBatterFill.MouseDown += (s, e) =>
				{
					if (e.ChangedButton == OxyMouseButton.Left)
					{
						moveEndPointRight = e.HitTestResult.Index != 1; //Only do if we are grabbing the first point
						if (moveEndPointRight)
						{
							rightBatterFill.Color = OxyColors.Red;
							rightBatterFill.TextColor = OxyColors.Red;
							//Do the same as the other one
							_deltaOfPointToMove = e.HitTestResult.NearestHitPoint - e.Position;
							e.Handled = true;
						}

						SelectedNode = SelectedSweepProfile.BatterRight;
					}
				};

				rightBatterFill.MouseMove += (s, e) =>
				{
					if (moveEndPointRight)
					{
						// The pointer is kept right of and below the last node. A clamped point
						// equal to the arrow start gives no direction, so that move is skipped.
						// The angle is stored minus 180 as BatterRight.Fill.
						var selectedPoint = rightBatterFill.InverseTransform(e.Position + _deltaOfPointToMove);
						var otherPoint = pointSeries.Points.Last();

						var x = Math.Max(selectedPoint.X, otherPoint.X);
						var y = Math.Min(selectedPoint.Y, otherPoint.Y);

						if (x == rightBatterFill.StartPoint.X && y == rightBatterFill.StartPoint.Y)
							return;

						var angle = AngleCalcs.GetVectorDirectionsInDegree(new Point(x, y),
							convertToPoint(rightBatterFill.StartPoint));

						SelectedSweepProfile.BatterRight.Fill = angle - 180;
						setBatterArrows();
						ProfileModel.InvalidatePlot(false);
						e.Handled = true;
					}
				};
				rightBatterFill.MouseUp += batterArrow_MouseUp;

				var rightBatterCut = new ArrowAnnotation {Color = OxyColors.Green, TextColor = _originalArrowColor};
				RightBatterCutAnnotation = rightBatterCut;

				rightBatterCut.MouseDown += (s, e) =>
				{
					if (e.ChangedButton == OxyMouseButton.Left)
					{
						moveEndPointRight = e.HitTestResult.Index != 1; //Only do if we are grabbing the first point
						if (moveEndPointRight)
						{
							rightBatterCut.Color = OxyColors.Red;
							rightBatterCut.TextColor = OxyColors.Red;
							//Do the same as the other one
							_deltaOfPointToMove = e.HitTestResult.NearestHitPoint - e.Position;
							e.Handled = true;
						}

						SelectedNode = SelectedSweepProfile.BatterRight;
					}
				};
				rightBatterCut.MouseMove += (s, e) =>
				{
					if (moveEndPointRight)
					{
						// The pointer is kept right of and above the last node, with the same skip
						// for a zero-length direction. The angle is stored plus 180 as
						// BatterRight.Cut.
						var selectedPoint = rightBatterCut.InverseTransform(e.Position + _deltaOfPointToMove);
						var otherPoint = pointSeries.Points.Last();

						var x = Math.Max(selectedPoint.X, otherPoint.X);
						var y = Math.Max(selectedPoint.Y, otherPoint.Y);

						if (x == rightBatterCut.StartPoint.X && y == rightBatterCut.StartPoint.Y)
							return;

						var angle = AngleCalcs.GetVectorDirectionsInDegree(new Point(x, y),
							convertToPoint(rightBatterCut.StartPoint));
						SelectedSweepProfile.BatterRight.Cut = angle + 180;
						setBatterArrows();
						ProfileModel.InvalidatePlot(false);
						e.Handled = true;
					}
				};

				rightBatterCut.MouseUp += batterArrow_MouseUp;

				#endregion


				#region Plot component

				// A right-click that does not hit a LineSeries builds a new context menu and
				// clears the handle lines. Clicks on node or handle series go to their own
				// handlers instead.
				model.MouseDown += (s, e) =>
				{
					//If the mouse key pressed is a right key
					if (e.ChangedButton == OxyMouseButton.Right)
					{
						if (!(e.HitTestResult?.Element is LineSeries))
						{
							//This is a copy of existing function for configuring the zoom (so zoom can work in two modes)
							var zoomToAll = new MenuItem
							{
								Header = "Zoom to all"
							};
							zoomToAll.Click += (sender, rea) =>
							{
								// Resets the axes and places the arrows while the zoom-to-all flag
								// is set, then redraws and zooms out.
								ProfileModel.ResetAllAxes();
								_isZoomToAll = true;
								setBatterArrows();
								_isZoomToAll = false;
								ProfileModel.InvalidatePlot(true);
								ProfileModel.ZoomAllAxes(ZOOMRATE);
							};
							var clearSelection = new MenuItem
							{
								Header = "Clear selections"
							};
							clearSelection.Click += (sender, rea) => { DeselectAllNodes(); };
							var flipIt = new MenuItem
							{
								Header = "Flip nodes"
							};
							flipIt.Click += (sender, rea) =>
							{
								// Flipping moves the nodes, so guidelines are redrawn from the
								// profile and the whole chart is refreshed.
								SelectedSweepProfile.FlipHorizontal();
								redrawGuideLines(this);
								RefreshChartModel();
							};

							// Disabled when GlobalProperties.DisallowSave is set. Writes the
							// entire profile as indented JSON to the chosen file.
							var saveCrossSection = new MenuItem
							{
								Header = "Save",
								IsEnabled = !GlobalProperties.DisallowSave
							};
							saveCrossSection.Click += (sender, rea) =>
							{
								try
								{
									var saveFileDialog = new Ookii.Dialogs.Wpf.VistaSaveFileDialog
									{
										AddExtension = true,
										DefaultExt = "t3crossection",
										Filter = "Section|*.t3crossection",
										Title = "Save/Export Section",
										CheckPathExists = true
									};
									if (saveFileDialog.ShowDialog() == true)
									{
										var crossSection =
											JsonConvert.SerializeObject(SelectedSweepProfile, Formatting.Indented);
										File.WriteAllText(saveFileDialog.FileName, crossSection);
									}
								}
								catch (Exception ex)
								{
									// Missing folders and denied access are shown to the user but
									// not sent to telemetry. Every failure shows a translated
									// message followed by the exception text.
									if (!((ex is DirectoryNotFoundException) || (ex is UnauthorizedAccessException)))
										Telemetry.TrackException(ex);
									MessageBoxHelper.Show(
										Translation._("There was a problem saving") +
										Environment.NewLine +
										Environment.NewLine + ex.Message);
								}
							};

							var loadCrossSection = new MenuItem
							{
								Header = "Load"
							};
							loadCrossSection.Click += (sender, rea) =>
							{
								try
								{
									var loadFile = new Ookii.Dialogs.Wpf.VistaOpenFileDialog
									{
										AddExtension = true,
										DefaultExt = "t3crossection",
										Filter = "Section|*.t3crossection",
										Title = "Load Section"
									};
									if (loadFile.ShowDialog() == true)
									{
										var text = File.ReadAllText(loadFile.FileName);
										// Distance and UserEnteredContourDistance are saved from
										// the current profile and written back after the load, so
										// a loaded file never changes them.
										var distance = SelectedSweepProfile.Distance;
										double? UserEnteredContourDistance = SelectedSweepProfile.UserEnteredContourDistance;

										var previousNodes = SelectedSweepProfile.Nodes.ToList();
										// Json.NET's PopulateObject adds to existing collections
										// rather than replacing them. The node list is emptied
										// first so the file's nodes replace the current ones
										// instead of being appended.
										SelectedSweepProfile.Nodes.Clear();
										try
										{
											JsonConvert.PopulateObject(text, SelectedSweepProfile);
										}
										catch
										{
											// A file that cannot be read leaves the current nodes and distances in place.
											SelectedSweepProfile.Nodes.Clear();
											foreach (var previousNode in previousNodes)
												SelectedSweepProfile.Nodes.Add(previousNode);
											SelectedSweepProfile.Distance = distance;
											SelectedSweepProfile.UserEnteredContourDistance = UserEnteredContourDistance;
											throw;
										}
										SelectedSweepProfile.Distance = distance;
										SelectedSweepProfile.UserEnteredContourDistance = UserEnteredContourDistance;
										DeselectAllNodes();
									}
								}
								catch (Exception ex)
								{
									// When the inner exception is an InvalidDataException or
									// ValidationException, its message is shown in place of the
									// outer one.
									var exMessage = ex.Message;
									if (ex.InnerException is InvalidDataException ||
										ex.InnerException is ValidationException) exMessage = ex.InnerException.Message;

									if (!((ex is DirectoryNotFoundException) || (ex is UnauthorizedAccessException)))
										Telemetry.TrackException(ex);
									MessageBoxHelper.Show(
										Translation._("There was a problem while loading") +
										Environment.NewLine + Environment.NewLine + exMessage);
								}
							};

							var addGuline = new MenuItem
							{
								Header = "Add Guideline"
							};
							addGuline.Click += (sender, rea) => { addGuideLine(1.0); };
							// Assigned on each such right-click with five items and set back to
							// null on Closed, so every right-click starts from a new menu.
							elevationPlot.ContextMenu = new ContextMenu();
							elevationPlot.ContextMenu.Items.Add(zoomToAll);
							elevationPlot.ContextMenu.Items.Add(clearSelection);
							elevationPlot.ContextMenu.Items.Add(flipIt);
							elevationPlot.ContextMenu.Items.Add(saveCrossSection);
							elevationPlot.ContextMenu.Items.Add(loadCrossSection);
							elevationPlot.ContextMenu.Closed += (sender, rea) => { elevationPlot.ContextMenu = null; };
							clearBeziers();
						}
					}
				};

				// Gives feedback by cursor shape and the snap marker, in order. Within 5 pixels of
				// a main-line sample it shows a hand and the snap point. Within 5 pixels of a
				// guideline it shows a horizontal resize cursor. Within 10 pixels of a Bezier
				// marker, or 15 of a batter arrow tip, it shows a hand. Otherwise it shows the
				// plain arrow.
				model.MouseMove += (s, e) =>
				{
					//Find out if we are lining up with an existing point
					foreach (var p in lineSeries.Points)
						if ((lineSeries.Transform(p) - e.Position).Length < 5)
						{
							//If we are within a certain distance, then indicate we can add a point (change the mouse pointer)
							elevationPlot.Cursor = Cursors.Hand;
							//and draw a marker so the user knows the snap point
							addingPositionMarker.Points.Clear();
							// The marker is cleared first and added back only when the sample is
							// not itself a node and no node marker lies within 10 pixels of the
							// pointer.
							ProfileModel.InvalidatePlot(false);

							//Don't show the add marker if its existing point that exists already
							foreach (var sweepPoint in pointSeries.Points)
							{
								if (sweepPoint.X == p.X && sweepPoint.Y == p.Y) return;
								if ((pointSeries.Transform(sweepPoint) - e.Position).Length < 10) return;
							}

							addingPositionMarker.Points.Add(p);
							ProfileModel.InvalidatePlot(false);
							return;
						}

					foreach (var guideline in Guidelines)
					{
						// The guideline's X is converted to screen space so the 5-pixel test is
						// done in pixels.
						var guidelineX = model.DefaultXAxis.Transform(guideline.X);
						if (Math.Abs(e.Position.X - guidelineX) < 5)
						{
							elevationPlot.Cursor = Cursors.SizeWE;
							return;
						}
					}

					//No snap point then clear the marker if its rendered(by checking the count)
					addingPositionMarker.Points.Clear();
					ProfileModel.InvalidatePlot(false);

					//Now that we are not adding a new marker point we can change the mouse cursor if its not adding anything
					//Check first if in Bezier Range
					var searchlist = new List<LineSeries> {leftBezier, centerBezier, rightBezier};
					foreach (var search in searchlist)
						if (search.Points.Count > 0)
							foreach (var p in search.Points)
								if ((search.Transform(p) - e.Position).Length < 10)
								{
									elevationPlot.Cursor = Cursors.Hand;
									return;
								}

					//Check now in end nodes
					var searchBatter = new List<DataPoint>
					{
						LeftBatterFillAnnotation.EndPoint,
						LeftBatterCutAnnotation.EndPoint,
						RightBatterFillAnnotation.EndPoint,
						RightBatterCutAnnotation.EndPoint
					};
					foreach (var p in searchBatter)
						if ((MainLineSeries.Transform(p) - e.Position).Length < 15)
						{
							elevationPlot.Cursor = Cursors.Hand;
							return;
						}

					//Right, no mouse handle required. Default arrow handling.
					elevationPlot.Cursor = Cursors.Arrow;
				};

				#endregion
				#endregion

				// A series that OxyPlot refuses to add, such as one already held by another model,
				// raises InvalidOperationException; it is logged and skipped.
				foreach (var series in Guides)
					try
					{
						model.Series.Add(series);
					}
					catch (InvalidOperationException e)
					{
						Console.WriteLine("OxyPlot add series error: " + e.Message);
					}

				//Add to model
				foreach (var area in waterSeries) model.Series.Add(area);
				foreach (var area in breachedSeries) model.Series.Add(area);
				// The order of addition is the drawing order. Guides and areas lie beneath the
				// main line, and the handle lines and node markers are drawn over it.
				model.Series.Add(lineSeries);
				model.Series.Add(leftBezier);
				model.Series.Add(centerBezier);
				model.Series.Add(rightBezier);
				model.Series.Add(pointSeries);
				model.Series.Add(addingPositionMarker);
				model.Series.Add(stupidRandomSeriesWithAPoint);
				model.Series.Add(stupidRandomSeriesWithAPointToo);


				// The selected-node marker is added last, so it is drawn over the arrows;
				// drawSelectedNodeAnnotation keeps it at the end of the list.
				model.Annotations.Add(WaterAnnotation);
				model.Annotations.Add(leftBatterFill);
				model.Annotations.Add(leftBatterCut);
				model.Annotations.Add(rightBatterFill);
				model.Annotations.Add(rightBatterCut);
				model.Annotations.Add(selectedNodeAnnotation);
				model.Annotations.AddAll(Annotations);

				model.LegendPlacement = LegendPlacement.Inside;
				model.LegendPosition = LegendPosition.RightBottom;
				model.LegendBackground = OxyColor.FromAColor(204, OxyColors.White);

				// ProfileModel is assigned last, so the null checks on it elsewhere only pass once
				// all series, annotations and handlers are in place.
				ProfileModel = model;
			}

			// Runs on every call. UpdateLayout gives the plot a real size before the zoom and
			// before the arrows are placed in screen pixels.
			DeselectAllNodes();
			ProfileModel.ResetAllAxes();
			elevationPlot.UpdateLayout();
			ProfileModel.InvalidatePlot(true);
			ProfileModel.ZoomAllAxes(ZOOMRATE);
			setBatterArrows();
		}

		private void addGuideLine_Click(object sender, RoutedEventArgs e)
		{
			// Existing guideline positions are passed through RoundToNearest(0.5). Starting at the
			// first node's X, the drop point moves in 0.5 steps until no value lies within 0.25 of
			// it. For example, with values 0 and 0.5 and a first node at X = 0, the tries are 0,
			// then 0.5, then 1.0, where the line is placed.
			var guidelines = Guidelines.Select(g => g.X.RoundToNearest(0.5)).ToList();

			var desiredDropPoint = SelectedSweepProfile.Nodes.First().X;

			//Find the first guideline that doesn't overlap with an existing point, when rounding to half metre
			while (guidelines.Any(distance => distance < desiredDropPoint + 0.25 && distance > desiredDropPoint - 0.25))
				desiredDropPoint += 0.5;

			addGuideLine(desiredDropPoint);
		}

		/// <summary>
		/// Adds a vertical brown guideline at the given X, labelled in the chosen length unit, and
		/// stores it in both the local list and the profile. Its own handlers support dragging with
		/// the left button and removal with the right.
		/// </summary>
		private void addGuideLine(double distance)
		{
			var line = new LineAnnotation
			{
				Text = Units.FormatAsChosenLengthUnits(distance, "F2"),
				Color = OxyColors.Brown,
				Type = LineAnnotationType.Vertical,
				X = distance,
				StrokeThickness = 2.2
			};

			var isMouseDown = false;

			// Follows the pointer only between a left press and mouse up, re-labelling from the
			// new X on each move. The profile's list is not updated until MouseUp calls
			// updateGuideLines.
			line.MouseMove += (s, ee) =>
			{
				if (isMouseDown)
				{
					line.X = ((s as LineAnnotation).InverseTransform(ee.Position)).X;
					line.Text = Units.FormatAsChosenLengthUnits(line.X, "F2");
				}

				ProfileModel.InvalidatePlot(false);
				ee.Handled = true;
			};
			// A right-click removes the line from the list, the chart and the profile. The event
			// is handled in every case, so the plot's own right-click menu does not open over a
			// guideline.
			line.MouseDown += (s, ee) =>
			{
				if (ee.ChangedButton == OxyMouseButton.Right)
				{
					Guidelines.Remove(line);
					ProfileModel.Annotations.Remove(line);
					updateGuideLines();
				}
				else if (ee.ChangedButton == OxyMouseButton.Left)
				{
					isMouseDown = true;
				}

				ee.Handled = true;
			};
			line.MouseUp += (s, ee) =>
			{
				isMouseDown = false;
				ee.Handled = true;
				updateGuideLines();
			};

			// Added to the local list before updateGuideLines, so the profile's list includes the
			// new line.
			Guidelines.Add(line);
			updateGuideLines();

			ProfileModel.Annotations.Add(line);
		}

		/// <summary>
		/// Rebuilds two derived views of Guidelines: FakeGuideMarker points at (X, 0) for axis
		/// ranging, and the profile's Guidelines as a new observable list of X values.
		/// SelectedSweepProfile must be set before this is called.
		/// </summary>
		private void updateGuideLines()
		{
			FakeGuideMarker.Points.Clear();
			var stupidList = new List<double>();
			foreach (var guideline in Guidelines)
			{
				stupidList.Add(guideline.X);
				FakeGuideMarker.Points.Add(new DataPoint(guideline.X, 0));
			}

			SelectedSweepProfile.Guidelines = stupidList.ToObservable();
		}

		//For the batter_mouseup event, reset the color of the batter arrows
		private void batterArrow_MouseUp(object sender, OxyMouseEventArgs e)
		{
			// Restores the arrow's idle colour and clears the drag offset used by the move
			// handlers.
			if (sender is ArrowAnnotation a)
			{
				a.Color = _originalArrowColor;
				a.TextColor = _originalArrowColor;
			}

			_deltaOfPointToMove = new ScreenVector(0, 0);
		}

		private int getIndexFromProfilePoints(DataPoint node)
		{
			// Plotted node points are built straight from node Locations, so converting one back
			// gives an exact match in the search below.
			return getIndexFromProfilePoints(convertToPoint(node));
		}

		/// <summary>
		/// Returns the index of the last node whose Location equals the point exactly in both X and
		/// Y, or -1 if none does. No tolerance is applied, so a point computed any other way than
		/// from a Location will not match.
		/// </summary>
		private int getIndexFromProfilePoints(Point node)
		{
			var retVal = -1;
			for (var i = 0; i < SelectedSweepProfile.Nodes.Count; i++)
				if (SelectedSweepProfile.Nodes[i].Location.X == node.X)
					if (SelectedSweepProfile.Nodes[i].Location.Y == node.Y)
						retVal = i;
			return retVal;
		}

		/// <summary>
		/// Finds the last plotted node strictly left of x and returns its profile index; the new
		/// node is inserted after it. For example, nodes at X = 0, 5 and 10 with x = 7 give the
		/// node at 5, index 1. With no node left of x, Last throws InvalidOperationException.
		/// </summary>
		private int getIndexToInsertNode(double x)
		{
			var point = PointSeries.Points.Where(p => p.X < x).Last();

			return getIndexFromProfilePoints(point);
		}

		/// <summary>
		/// Limits a handle's X to the span of the curve it belongs to: from this node to the next
		/// when isRight is true, otherwise from the previous node to this one. Y is returned
		/// unchanged. For example, with nodes at X = 2 and 5 and isRight true, a handle moved to X
		/// = 6 comes back at X = 5.
		/// </summary>
		private Point checkMovedHandlePosition(int nodeIndex, DataPoint movedPoint, bool isRight)
		{
			var maxValue = double.MaxValue;
			var minValue = double.MinValue;
			var retValue = double.NaN;

			if (isRight)
			{
				maxValue = SelectedSweepProfile.Nodes[nodeIndex + 1].Location.X;
				minValue = SelectedSweepProfile.Nodes[nodeIndex].Location.X;
			}
			else
			{
				maxValue = SelectedSweepProfile.Nodes[nodeIndex].Location.X;
				minValue = SelectedSweepProfile.Nodes[nodeIndex - 1].Location.X;
			}

			if (movedPoint.X >= maxValue) retValue = maxValue;
			else if (movedPoint.X <= minValue) retValue = minValue;
			else retValue = movedPoint.X;

			return new Point(retValue, movedPoint.Y);
		}

		/// <summary>
		/// index is the node before the one whose handles are shown, so -1 means the first node.
		/// Values below -1 or past the last point only clear the lines. All three lines are cleared
		/// and rebuilt. If a node's location cannot be matched, the build stops partway and leaves
		/// the lines already filled.
		/// </summary>
		private void showBeziers(int index)
		{
			//Error Check
			if (index < -1 || index >= PointSeries.Points.Count)
			{
				clearBeziers();
				return;
			}

			clearBeziers();
			if (index >= 0)
			{
				// Direction.Left gives a placeholder as the first entry, so only entry 1, the
				// handle of the previous node's right curve, is shown, behind the node twice.
				var leftBezierHandles = loadHandleValues(PointSeries.Points[index], Direction.Left);
				if (leftBezierHandles == null) return;

				//Sort out the left handle vs right handle (end node)
				LeftBezierProfileLine.MarkerType = SelectedSweepProfile.Nodes[index].CurveLink == CurveLink.Corner
					? MarkerType.Square
					: MarkerType.Diamond;
				LeftBezierProfileLine.Points.Add(PointSeries.Points[index]);
				LeftBezierProfileLine.Points.Add(PointSeries.Points[index]);
				LeftBezierProfileLine.Points.Add(leftBezierHandles[1]);
			}

			// Moves on to the selected node itself. For the first node the node is repeated in
			// place of a left handle, and for the last node the right handle is left out.
			index += 1;
			var centerBezierHandles = loadHandleValues(PointSeries.Points[index], Direction.Center);
			if (centerBezierHandles == null) return;

			CenterBezierProfileLine.MarkerType = SelectedSweepProfile.Nodes[index].CurveLink == CurveLink.Corner
				? MarkerType.Square
				: MarkerType.Diamond;
			//Check if we are on the first one (only want right handle)
			if (index != 0) CenterBezierProfileLine.Points.Add(centerBezierHandles[0]);
			else CenterBezierProfileLine.Points.Add(PointSeries.Points[index]);
			CenterBezierProfileLine.Points.Add(PointSeries.Points[index]);
			if (index < PointSeries.Points.Count - 1) CenterBezierProfileLine.Points.Add(centerBezierHandles[1]);
			index += 1;

			if (index < PointSeries.Points.Count)
			{
				// The node after the selected one shows only its left handle, followed by the node
				// twice, giving it the same three-point shape as the left line.
				var rightBezierHandles = loadHandleValues(PointSeries.Points[index], Direction.Right);
				if (rightBezierHandles == null) return;

				RightBezierProfileLine.MarkerType = SelectedSweepProfile.Nodes[index].CurveLink == CurveLink.Corner
					? MarkerType.Square
					: MarkerType.Diamond;
				RightBezierProfileLine.Points.Add(rightBezierHandles[0]);
				RightBezierProfileLine.Points.Add(PointSeries.Points[index]);
				RightBezierProfileLine.Points.Add(PointSeries.Points[index]);
			}
		}

		/// <summary>
		/// Returns a two-entry list of the node's left-curve handle and right-curve handle, or null
		/// if the point matches no node. Direction.Left forces a placeholder for the left entry and
		/// Direction.Right for the right one. A curve that is not a constrained Bezier gets a
		/// default handle one third of the way toward the neighbouring node; end nodes get a
		/// placeholder on their open side.
		/// </summary>
		private List<DataPoint> loadHandleValues(DataPoint nPoint, Direction direction)
		{
			var list = new List<DataPoint>();
			var index = getIndexFromProfilePoints(nPoint);
			if (index == -1) return null;

			var node = SelectedSweepProfile.Nodes[index];
			//Left bezier handle
			var leftCurve = node.CurveLeft as BezierCurveConstrained;
			if ((leftCurve != null) && (direction != Direction.Left))
			{
				list.Add(convertToDataPoint(leftCurve.HandleRight));
			}
			else
			{
				//No left node for left bezier since that would be last one
				if (index == 0 || direction == Direction.Left) list.Add(new DataPoint());
				else
				{
					//Otherwise assume default (the point to the furthest right) based on what it would be when saved/created
					var pointy = getDefaultHandle(SelectedSweepProfile.Nodes[index - 1].Location,
						SelectedSweepProfile.Nodes[index].Location);
					list.Add(pointy);
				}
			}

			//Right bezier handle
			var rightCurve = node.CurveRight as BezierCurveConstrained;
			if ((rightCurve != null) && (direction != Direction.Right))
			{
				list.Add(convertToDataPoint(rightCurve.HandleLeft));
			}
			else
			{
				//No right node for left bezier since that would be last one
				if (index == SelectedSweepProfile.Nodes.Count - 1 || direction == Direction.Right)
					list.Add(new DataPoint());
				else
				{
					//Otherwise assume default (the point to the furthest right) based on what it would be when saved/created
					var pointy = getDefaultHandle(SelectedSweepProfile.Nodes[index + 1].Location,
						SelectedSweepProfile.Nodes[index].Location);
					list.Add(pointy);
				}
			}

			return list;
		}

		/// <summary>
		/// Same default handle as getDefaultHandle, returned as a Point.
		/// </summary>
		private Point getDefaultHandleAsPoint(Point destinationPoint, Point mainPoint)
		{
			var pointy = getDefaultHandle(destinationPoint, mainPoint);
			return convertToPoint(pointy);
		}

		/// <summary>
		/// Places a handle one third of the way from mainPoint toward destinationPoint. For
		/// example, main (0, 0) and destination (3, 6) give (1, 2).
		/// </summary>
		private DataPoint getDefaultHandle(Point destinationPoint, Point mainPoint)
		{
			var xDistance = (destinationPoint.X - mainPoint.X) / 3;
			var yDistance = (destinationPoint.Y - mainPoint.Y) / 3;
			return new DataPoint(mainPoint.X + xDistance, mainPoint.Y + yDistance);
		}

		private Point convertToPoint(DataPoint point)
		{
			return new Point(point.X, point.Y);
		}

		private Point convertToPoint(ScreenPoint point)
		{
			return new Point(point.X, point.Y);
		}

		private DataPoint convertToDataPoint(Point point)
		{
			return new DataPoint(point.X, point.Y);
		}

		/// <summary>
		/// Number of steps each curve segment is sampled into for the main line.
		/// </summary>
		private readonly double _divideNumber = 100;

		/// <summary>
		/// Full redraw from the profile. It clears all generated points and area data. It sets the
		/// centre-line warning, the water label and the water and breach areas, then samples every
		/// curve into the main line. Finally it re-shows handles for a selected node, places the
		/// arrows and redraws. With no profile it stops after clearing, so the chart is left empty.
		/// </summary>
		private void drawSectionOnPlot()
		{
			//Reset triggers
			AddingPositionMarker.Points.Clear();
			MainLineSeries.Points.Clear();
			PointSeries.Points.Clear();
			WaterAnnotation.Text = null;
			WaterAnnotation.Background = OxyColors.Transparent;
			foreach (var waterSeries in WaterSeries)
			{
				waterSeries.Points.Clear();
				waterSeries.Points2.Clear();
			}

			foreach (var breachedSeries in BreachedSeries)
			{
				breachedSeries.Points.Clear();
				breachedSeries.Points2.Clear();
			}

			if (SelectedSweepProfile == null) return;
			//Add in the points and line series (main elevation)
			var elevationAt00 = SelectedSweepProfile.GetElevation(0, 0).Item1;
			// The design elevation at (0, 0) is allowed 0.01 either side of zero. Outside that
			// range the info box becomes a bold red warning giving the direction and the offset in
			// metres to two decimals.
			if (elevationAt00 is > 0.01 or < -0.01)
			{
				centerInfoTextbox.Text = string.Format("Warning: {0} design by {1:N2}m",
					(elevationAt00 > 0 ? "Above" : "Below"), elevationAt00);
				centerInfoTextbox.Foreground = Brushes.Red;
				centerInfoTextbox.FontWeight = System.Windows.FontWeights.Bold;
				centerInfoTextbox.ToolTip = "The cross section design doesn't go through (0,0). This will cause your design height to deviate from that specified in the long section. Most of the time, cross sections should go through (0,0).";
			}
			else
			{
				centerInfoTextbox.ToolTip = "";
				centerInfoTextbox.FontWeight = System.Windows.FontWeights.Normal;
				centerInfoTextbox.Text = "Path centerline is at (0,0)";
				centerInfoTextbox.Foreground = Brushes.Black;
			}


			// The label is shown only when the profile has water text. Its default position is
			// (-4, -0.1) unless a water or breach shape can place it.
			if (SelectedSweepProfile.WaterAnnotation != null)
			{
				//Set middle of annotation and text via regular averaging (then refine it) from water shape data
				var annX = -4.0;
				var annY = -0.10;

				if ((SelectedSweepProfile.WaterShapes != null) || (SelectedSweepProfile.BreachShapes != null))
				{
					// WaterShapes is used before BreachShapes, and within each list the last
					// non-null shape is used.
					var shape = SelectedSweepProfile?.WaterShapes?.Where(shape => shape != null)
									.LastOrDefault() ??
								SelectedSweepProfile?.BreachShapes?.Where(shape => shape != null)
									.LastOrDefault(); // use the final shape if multiple, since thats highest
					if (shape != null)
					{
						var earliestXToAverage = SelectedSweepProfile.Nodes[0].X;

						if (shape.Any()) //For y, slightly off middle of the shape looks better
						{
							var minY = shape.First().Y;
							var maxY = shape.First().Y;
							foreach (var shapePoint in shape)
							{
								minY = Math.Min(minY, shapePoint.Y);
								maxY = Math.Max(maxY, shapePoint.Y);
							}

							// Puts the label three quarters of the way up the shape's Y range. For
							// example, minY 10 and maxY 14 give 13.
							annY = 0.25 * minY + 0.75 * maxY;
						}

						// Shape points left of the first node are ignored for the X centre unless
						// none are left. For example, if the remaining points span X = -2 to 8,
						// the label centres at X = 3.
						var x = shape.Where(n => n.X >= earliestXToAverage);
						if (x.Any())
							annX = 0.5 * (x.Min(pt => pt.X) + x.Max(pt => pt.X));
						else
							annX = 0.5 * (shape.Min(pt => pt.X) + shape.Max(pt => pt.X));
					}
				}

				WaterAnnotation.TextPosition = new DataPoint(annX, annY);
				WaterAnnotation.Background = OxyColor.FromAColor(204, OxyColors.AliceBlue);
				WaterAnnotation.Text = SelectedSweepProfile.WaterAnnotation;
				WaterAnnotation.TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Right;
			}

			if (SelectedSweepProfile.WaterShapes != null)
			{
				// Points2 traces the whole shape outline, and Points holds only its first and last
				// point, the line across the top. Only indices present in both WaterSeries and
				// WaterShapes are filled.
				for (var i = 0; i < Math.Min(WaterSeries.Count, SelectedSweepProfile.WaterShapes.Count); i++)
				{
					var area = SelectedSweepProfile.WaterShapes[i];
					for (var pt = 0; pt < area.Count; pt++)
						WaterSeries[i].Points2.Add(new DataPoint(area[pt].X, area[pt].Y));
					WaterSeries[i].Points.Add(new DataPoint(area[0].X, area[0].Y));
					WaterSeries[i].Points.Add(new DataPoint(area[area.Count - 1].X, area[area.Count - 1].Y));
					WaterSeries[i].TrackerFormatString =
						"Water {2:0.#}" + Units.CurrentLengthUnitAbbreviation()
						+ ", {4:0.#}" + Units.CurrentLengthUnitAbbreviation();
				}

				// below code greys out the water polygon as the water surface is stale and not 100% guaranteed to be exact
				if (SelectedSweepProfile.staleWaterSolution)
					foreach (var waterSeriesArea in WaterSeries)
					{
						// A stale water solution turns the areas grey, otherwise they are aqua;
						// the colours are set on every series whether or not it received a shape.
						waterSeriesArea.Fill = OxyColor.FromAColor(64, OxyColors.Gray);
						waterSeriesArea.Color = OxyColor.FromAColor(128, OxyColors.Gray);
						waterSeriesArea.Color2 = OxyColor.FromAColor(128, OxyColors.Gray);
					}
				else
					foreach (var waterSeriesArea in WaterSeries)
					{
						waterSeriesArea.Fill = OxyColor.FromAColor(64, OxyColors.Aqua);
						waterSeriesArea.Color = OxyColor.FromAColor(128, OxyColors.Aqua);
						waterSeriesArea.Color2 = OxyColors.Brown;
					}
			}

			if (SelectedSweepProfile.BreachShapes != null)
			{
				var cnt = SelectedSweepProfile.BreachShapes.Count;
				for (var i = 0; i < Math.Min(BreachedSeries.Count, cnt); i++)
				{
					// Breach shapes are taken from the end of the list, so BreachedSeries[0] shows
					// the last shape. With five shapes, only shapes 4, 3 and 2 (counting from
					// zero) are drawn.
					var area = SelectedSweepProfile.BreachShapes[cnt - 1 - i];
					for (var pt = 0; pt < area.Count; pt++)
						BreachedSeries[i].Points2.Add(new DataPoint(area[pt].X, area[pt].Y));
					BreachedSeries[i].Points.Add(new DataPoint(area[0].X, area[0].Y));
					BreachedSeries[i].Points.Add(new DataPoint(area[area.Count - 1].X, area[area.Count - 1].Y));
					BreachedSeries[i].TrackerFormatString =
						"Breached {2:0.#}" + Units.CurrentLengthUnitAbbreviation()
						+ ", {4:0.#}" + Units.CurrentLengthUnitAbbreviation();
				}

				// below code greys out the water polygon as the water surface is stale and not 100% guaranteed to be exact
				if (SelectedSweepProfile.staleWaterSolution)
					foreach (var breachAreaSeries in BreachedSeries)
					{
						// Same grey-or-colour rule as the water areas, with orange as the normal
						// colour.
						breachAreaSeries.Fill = OxyColor.FromAColor(64, OxyColors.Gray);
						breachAreaSeries.Color = OxyColor.FromAColor(128, OxyColors.Gray);
						breachAreaSeries.Color2 = OxyColor.FromAColor(128, OxyColors.Gray);
					}
				else
					foreach (var breachAreaSeries in BreachedSeries)
					{
						breachAreaSeries.Fill = OxyColor.FromAColor(64, OxyColors.Orange);
						breachAreaSeries.Color = OxyColor.FromAColor(128, OxyColors.Orange);
						breachAreaSeries.Color2 = OxyColors.Brown;
					}
			}

			// Each segment is sampled at 99 points between its two nodes, spaced (next X − this
			// X)/100 and evaluated on the left node's CurveRight. For example, nodes at X = 0 and
			// X = 10 add samples at 0.1, 0.2 … 9.9, giving 100 steps per segment. The last node
			// adds no samples.
			for (var i = 0; i < SelectedSweepProfile.Nodes.Count; i++)
			{
				MainLineSeries.Points.Add(convertToDataPoint(SelectedSweepProfile.Nodes[i].Location));
				PointSeries.Points.Add(convertToDataPoint(SelectedSweepProfile.Nodes[i].Location));
				if (i != SelectedSweepProfile.Nodes.Count - 1)
				{
					var spread = (SelectedSweepProfile.Nodes[i + 1].X - SelectedSweepProfile.Nodes[i].X) / _divideNumber;
					for (var a = 1; a < _divideNumber; a++)
					{
						var newX = SelectedSweepProfile.Nodes[i].X + spread * a;
						var newY = SelectedSweepProfile.Nodes[i].CurveRight.GetElevation(newX);
						MainLineSeries.Points.Add(new DataPoint(newX, newY));
					}
				}
			}

			// The series draw from these wrapper items, while the Points lists stay filled for hit
			// indices and for the lookups by location.
			MainLineSeries.ItemsSource = ConvertToCustomDataPoint(MainLineSeries.Points);
			PointSeries.ItemsSource = ConvertToCustomDataPoint(PointSeries.Points);

			//Setup the beziers so the user can move it
			if (SelectedNode is SweepNode) showBeziers(getIndexFromSelectedNode() - 1);

			// The arrows follow the first and last node, which may have moved; this call also
			// repositions the selected-node marker.
			setBatterArrows();

			ProfileModel.ZoomAllAxes(1.0);
			// A full reset and zoom-out happens only when the profile requests it through
			// IsZoomUpdate in XY mode; the flag is then cleared so it happens once.
			if (SelectedSweepProfile.IsZoomUpdate && ProfileModel.PlotType == PlotType.XY)
			{
				ProfileModel.ResetAllAxes();
				ProfileModel.InvalidatePlot(true);
				ProfileModel.ZoomAllAxes(ZOOMRATE);
				SelectedSweepProfile.IsZoomUpdate = false;
			}

			ProfileModel.InvalidatePlot(true);
		}

		/// <summary>
		/// Wraps each DataPoint in a CustomDataPoint in the same order, ready to use as an
		/// ItemsSource.
		/// </summary>
		public static List<CustomDataPoint> ConvertToCustomDataPoint(List<DataPoint> dPointList)
		{
			var customDataPoints = new List<CustomDataPoint>();
			foreach (var dPoint in dPointList) customDataPoints.Add(new CustomDataPoint(dPoint));
			return customDataPoints;
		}

		/* Sets the arrow position of the batter objects from the profile window.
		   Left batter: SweepProfile.Nodes[0] to SweepProfile.BatterLeft
		   Right batter: SweepProfile.Nodes.Last() to SweepProfile.BatterRight
		   - Sets starting/ending point
		   - Shows the slope as a percentage grade
		*/
		private bool setBatterArrows()
		{
			// Returns false with no profile or fewer than two nodes, and also when the screen
			// transforms are not ready. The LayoutUpdated and SizeChanged handlers keep calling
			// until it returns true.
			if (SelectedSweepProfile == null || SelectedSweepProfile.Nodes.Count <= 1) return false;
			// Arrow length in screen pixels, the same at every zoom level.
			var arrowLength = 50;
			var screenCoordinatesWorking = true;
			//Local function that sets the arrow location and angle based on the value type (Fill or Cut)
			void updateBatterArrow(ArrowAnnotation arrow, double angleDegrees, Point newStart, bool isLeft)
			{
				//Update arrow
				var x = newStart.X;
				var y = newStart.Y;
				arrow.StartPoint = new DataPoint(x, y);
				var reference = UnitConversions.Deg2Rad(angleDegrees);

				try
				{
					//Update arrow length
					var endpoint = new DataPoint(x + (isLeft ? -1 : 1) * Math.Cos(reference), y + Math.Sin(reference));
					//Typically stuff is exceptional to code here since it will occur a lot for normal user interaction. try/catch is slow so use a simple Check for nulls before the coordinate transform
					var xAxis = ProfileModel.DefaultXAxis ??
								ProfileModel.Axes.FirstOrDefault(x => x.Position == AxisPosition.Bottom);
					var yAxis = ProfileModel.DefaultYAxis ??
								ProfileModel.Axes.FirstOrDefault(x => x.Position != AxisPosition.Bottom);
					var startPointScreen = xAxis.Transform(arrow.StartPoint.X, arrow.StartPoint.Y, yAxis);
					// A start point of (0, 0) on screen is taken to mean the axes have no layout
					// yet. The flag tells the caller to try again later.
					if (startPointScreen.X == 0 && startPointScreen.Y == 0)
					{
						screenCoordinatesWorking = false;
						return; //Broken oxy plot error? If starting point is zero it means that conversion to screen information went wong because of broken coordinate transform.
					}

					var adjustEndPoint = xAxis.Transform(endpoint.X, endpoint.Y, yAxis) -
										 startPointScreen;
					adjustEndPoint.Normalize();
					adjustEndPoint *= arrowLength;
					var endpoint2 = xAxis.InverseTransform((startPointScreen + adjustEndPoint).X,
						(startPointScreen + adjustEndPoint).Y, yAxis);
					arrow.EndPoint = endpoint2;

					//Update text
					arrow.TextPosition = endpoint2;
					arrow.TextHorizontalAlignment =
						isLeft ? OxyPlot.HorizontalAlignment.Right : OxyPlot.HorizontalAlignment.Left;
					// The grade in percent is 100·tan(angle). For example, 30° gives 57.74% and
					// 45° gives 100.00%. Above 1000%, about 84.3°, the label reads Vertical
					// instead.
					var angle = Math.Abs(100 * Math.Tan(reference));
					if (angle > 1000) arrow.Text = "Vertical";
					else arrow.Text = $@"{angle:F2}%";
				}
				catch (NullReferenceException e) //Stops lagging
				{
					Console.WriteLine($@"OxyPlot display transforms broken ({e.Message})");
					// Reached when the model has no usable axes. The label is cleared and the
					// failure is reported through the same flag.
					arrow.Text = null;
					screenCoordinatesWorking =
						false; //Error trapping so the outside wrapper for this function knows this broke and needs to redraw
				}
			}

			var leftNode = SelectedSweepProfile.Nodes[0].Location;
			var rightNode = SelectedSweepProfile.Nodes.Last().Location;

			//Call the function
			updateBatterArrow(LeftBatterFillAnnotation, SelectedSweepProfile.BatterLeft.Fill, leftNode, true);
			// Only a failure on the first arrow stops early. Later failures still let the
			// remaining arrows be drawn and are reported through the return value.
			if (!screenCoordinatesWorking)
				return screenCoordinatesWorking; // we need to keep trying this at the outside level wrapper since OxyPlot optimizes the first redraw until control loads
			updateBatterArrow(LeftBatterCutAnnotation, SelectedSweepProfile.BatterLeft.Cut, leftNode, true);
			updateBatterArrow(RightBatterFillAnnotation, SelectedSweepProfile.BatterRight.Fill, rightNode, false);
			updateBatterArrow(RightBatterCutAnnotation, SelectedSweepProfile.BatterRight.Cut, rightNode, false);
			drawSelectedNodeAnnotation();

			//Fix to zoom as per for better UX selecting all of them
			if (_isZoomToAll && ProfileModel.PlotType == PlotType.XY)
			{
				try
				{
					// Reached only from the Zoom to all menu item. In XY mode the plot view is
					// refreshed, and any failure goes to telemetry instead of interrupting the
					// zoom.
					elevationPlot.Refresh();
				}
				catch (Exception ex)
				{
					Telemetry.TrackException(ex);
				}

				_isZoomToAll = false;
			}

			return screenCoordinatesWorking;
		}

		/// <summary>
		/// Replaces the right curve (isRight) or left curve of the node at mainNode with a
		/// StraightCurve between it and its neighbour. The handle lines are then rebuilt around the
		/// node the centre line was showing. mainNode must match a node exactly, and the chosen
		/// side must have a neighbour; the centre-line handler checks this for the first and last
		/// node.
		/// </summary>
		private void setStraightLine(DataPoint mainNode, bool isRight)
		{
			var nodeIndex = getIndexFromProfilePoints(mainNode);

			var selectedNode = SelectedSweepProfile.Nodes[nodeIndex];

			if (isRight)
				selectedNode.CurveRight =
					new StraightCurve(SelectedSweepProfile.Nodes[nodeIndex], SelectedSweepProfile.Nodes[nodeIndex + 1]);
			else
				selectedNode.CurveLeft =
					new StraightCurve(SelectedSweepProfile.Nodes[nodeIndex - 1], SelectedSweepProfile.Nodes[nodeIndex]);

			var newStupidBezierPosition = getIndexFromProfilePoints(CenterBezierProfileLine.Points[1]);
			showBeziers(newStupidBezierPosition - 1);
		}

		/// <summary>
		/// Empties all three handle lines; the chart is not redrawn here.
		/// </summary>
		public void clearBeziers()
		{
			RightBezierProfileLine.Points.Clear();
			CenterBezierProfileLine.Points.Clear();
			LeftBezierProfileLine.Points.Clear();
		}

		/// <summary>
		/// Removing before adding keeps a single copy at the end of the annotation list. When a
		/// batter or nothing is selected, the marker stays removed.
		/// </summary>
		private void drawSelectedNodeAnnotation()
		{
			ProfileModel.Annotations.Remove(SelectedNodeAnnotation);
			if (SelectedNode is SweepNode)
			{
				SelectedNodeAnnotation.X = (SelectedNode as SweepNode).X;
				SelectedNodeAnnotation.Y = (SelectedNode as SweepNode).Y;
				ProfileModel.Annotations.Add(SelectedNodeAnnotation);
			}
		}

		private void elevationPlot_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			// A double click on the plot hides the handle lines.
			clearBeziers();
		}

		/// <summary>
		/// Moves the selection one step along the profile through the neighbouring curve's parent.
		/// Past the first or last node it falls back to the left or right batter. From either
		/// batter, moving right goes to the first node and moving left to the last node. The chart
		/// is redrawn afterwards.
		/// </summary>
		private void moveSelectedNode_Click(object sender, RoutedEventArgs e)
		{
			if (sender is Button b)
			{
				//This is specifically for the move node left/right buttons so it will work accordingly with whatever was selected. Default to right if doesn't exist/edge case
				var movingBackToRight = b.Name == MoveSelectedNodeRight.Name;

				//We might be moving an edge batter
				if (SelectedNode is SweepNode)
				{
					if (movingBackToRight)
						SelectedNode = (object) (SelectedNode as SweepNode).CurveRight?.ParentRight ??
									   SelectedSweepProfile.BatterRight;
					else
						SelectedNode = (object) (SelectedNode as SweepNode).CurveLeft?.ParentLeft ??
									   SelectedSweepProfile.BatterLeft;
				}
				else if (SelectedNode is SweepBatter)
				{
					if (movingBackToRight) SelectedNode = SelectedSweepProfile.Nodes.First();
					else SelectedNode = SelectedSweepProfile.Nodes.Last();
				}

				drawSectionOnPlot();
			}
		}

		/// <summary>
		/// A ComboBox whose name contains "right" changes the node's right curve; any other changes
		/// the left. Straight gives a new StraightCurve, and anything else a BezierCurveConstrained
		/// built from the existing curve.
		/// </summary>
		private void curveTypeChanged(object sender, SelectionChangedEventArgs e)
		{
			if (sender is ComboBox b)
			{
				var newNodeContext = b.DataContext as SweepNode;
				if (newNodeContext != null)
				{
					if (b.SelectedItem is CurveType c)
					{
						if (b.Name.ToLower().Contains("right"))
							newNodeContext.CurveRight.ReplaceWith(c == CurveType.Straight
								? (ISweepCurve) new StraightCurve()
								: new BezierCurveConstrained(newNodeContext.CurveRight));
						else
							newNodeContext.CurveLeft.ReplaceWith(c == CurveType.Straight
								? (ISweepCurve) new StraightCurve()
								: new BezierCurveConstrained(newNodeContext.CurveLeft));
					}
				}
			}
		}

		/// <summary>
		/// The radio button's group name picks the side and its Tag the curve type. The curve is
		/// replaced only when hasCurveChanged reports a different type. Choosing Straight also
		/// moves a Smooth link to Corner, even when the curve was already straight.
		/// </summary>
		private void curveRadioChecked(object sender, RoutedEventArgs e)
		{
			if (sender is RadioButton b)
			{
				var newNodeContext = b.DataContext as SweepNode;
				if ((newNodeContext != null) && (b.Tag is CurveType c))
				{
					if (b.GroupName.ToLower().Contains("right"))
					{
						if (hasCurveChanged(newNodeContext.CurveRight, c))
							newNodeContext.CurveRight.ReplaceWith(c == CurveType.Straight
								? (ISweepCurve) new StraightCurve()
								: new BezierCurveConstrained(newNodeContext.CurveRight));
					}
					else
					{
						if (hasCurveChanged(newNodeContext.CurveLeft, c))
							newNodeContext.CurveLeft.ReplaceWith(c == CurveType.Straight
								? (ISweepCurve) new StraightCurve()
								: new BezierCurveConstrained(newNodeContext.CurveLeft));
					}

					//Unlink the handles if changing to a straight curve
					if (c == CurveType.Straight && newNodeContext.CurveLink == CurveLink.Smooth)
						newNodeContext.CurveLink = CurveLink.Corner;
				}
			}
		}

		/// <summary>
		/// True only for a BezierCurveConstrained switched to a non-Bezier type, or a StraightCurve
		/// switched to a non-Straight type. Any other curve class gives false.
		/// </summary>
		private bool hasCurveChanged(ISweepCurve curve, CurveType newType)
		{
			var hasChanges = false;
			if (curve is BezierCurveConstrained && (newType != CurveType.Bezier)) return true;
			if (curve is StraightCurve && (newType != CurveType.Straight)) return true;
			return hasChanges;
		}

		private void defaultZoom_Click(object sender, RoutedEventArgs e)
		{
			// Resets the axes and applies the same 0.9 zoom-out used elsewhere.
			ProfileModel.ResetAllAxes();
			ProfileModel.InvalidatePlot(true);
			ProfileModel.ZoomAllAxes(ZOOMRATE);
		}

		/// <summary>
		/// Clears the selection and handle lines, then rebuilds the whole chart.
		/// </summary>
		public void DeselectAllNodes()
		{
			SelectedNode = null;
			clearBeziers();
			drawSectionOnPlot();
		}

		private void deleteSelectedNode_Click(object sender, RoutedEventArgs e)
		{
			var nodeIndex = getIndexFromSelectedNode();
			// End nodes and a missing selection are skipped. After removal the node now at the
			// same index, the former right neighbour, becomes the selection; it exists because the
			// last node is never removed here.
			if (nodeIndex != -1 && nodeIndex != 0 && nodeIndex != SelectedSweepProfile.Nodes.Count - 1)
			{
				MainLineSeries.Points.Clear(); //Clear the white main point list.. not sure why it doesn't do itself...
				SelectedSweepProfile.RemoveNode(nodeIndex);
				SelectedNode = SelectedSweepProfile.Nodes[nodeIndex];
				clearBeziers();
				drawSectionOnPlot();
			}
		}

		private void addSelectedNodeLeft_Click(object sender, RoutedEventArgs e)
		{
			// Adds a node halfway between the selected node and the one before it. For example,
			// nodes at X = 2 and X = 6 give a new node at X = 4. The first node has no left
			// neighbour and is skipped.
			var nodeIndex = getIndexFromSelectedNode();
			if (nodeIndex != -1 && nodeIndex != 0)
			{
				//Get x value to add here
				var x = SelectedSweepProfile.Nodes[nodeIndex - 1].X +
						(SelectedSweepProfile.Nodes[nodeIndex].X - SelectedSweepProfile.Nodes[nodeIndex - 1].X) / 2;
				addNewNode(nodeIndex - 1, x);
			}
		}

		private void addSelectedNodeRight_Click(object sender, RoutedEventArgs e)
		{
			// Adds a node halfway between the selected node and the one after it; the last node is
			// skipped.
			var nodeIndex = getIndexFromSelectedNode();
			if (nodeIndex != -1 && nodeIndex != SelectedSweepProfile.Nodes.Count - 1)
			{
				//Get x value to add here
				var x = SelectedSweepProfile.Nodes[nodeIndex].X +
						(SelectedSweepProfile.Nodes[nodeIndex + 1].X - SelectedSweepProfile.Nodes[nodeIndex].X) / 2;
				addNewNode(nodeIndex, x);
			}
		}

		/// <summary>
		/// Splits the right curve of Nodes[index] at selectedX and inserts the resulting node after
		/// it. The new node becomes the selection before the redraw, so its handles are shown.
		/// selectedX must lie within that curve's span.
		/// </summary>
		private void addNewNode(int index, double selectedX)
		{
			var node = SelectedSweepProfile.Nodes[index].CurveRight.Split(selectedX);
			SelectedSweepProfile.Nodes.Insert(index + 1, node);
			SelectedNode = SelectedSweepProfile.Nodes[index + 1];
			clearBeziers();
			drawSectionOnPlot();
		}

		private int getIndexFromSelectedNode()
		{
			// Returns -1 when nothing or a batter is selected, or when the node's location is not
			// found.
			if (SelectedNode != null && SelectedNode is SweepNode)
				return getIndexFromProfilePoints((SelectedNode as SweepNode).Location);
			return -1;
		}

		//This is a hack to get the batter stuff to load nicely on the first plot, otherwise the profile window crashes because of degrees error
		private void elevationPlot_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// Retries the batter arrows on each resize with a non-zero size, then unsubscribes
			// once they have been placed.
			if (e.NewSize.Width > 0
				&& e.NewSize.Height > 0
				&& setBatterArrows())
				elevationPlot.SizeChanged -= elevationPlot_SizeChanged;
		}

		private void curveLink_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// With the introduction of irregularly spaced profile points, it was sometimes not displaying the correct 
			// bezier poins, so until this is fixed, you have to re-select the same point to see if the bezier is correct 
			// it does change it in the XML correctly
			showBeziers(getIndexFromSelectedNode() - 1);
		}

		/// <summary>
		/// Resets the axes to their auto range and redraws the section.
		/// </summary>
		private void updateZoom()
		{
			ProfileModel.ResetAllAxes();
			drawSectionOnPlot();
		}

		#region OffsetVisible

		private void shiftButton_Click(object sender, RoutedEventArgs e)
		{
			// Each toggle also resets both running shift totals to zero.
			OffsetVisibility = !OffsetVisibility;
			NodeMovedX = NodeMovedY = 0;
		}

		private void shiftNodesBotton_Click(object sender, RoutedEventArgs e)
		{
			// The button's Tag string selects the direction and updates the matching running
			// total. An unknown Tag keeps East and leaves the totals alone, but the nodes are
			// still moved. For example, two clicks on "north" with OffsetDistance 1.0 give
			// NodeMovedY = 2.
			var direction = CommonLib.HelperCode.Direction.East;
			if (((Button) sender).Tag as string == "north")
			{
				direction = CommonLib.HelperCode.Direction.North;
				NodeMovedY += OffsetDistance;
			}
			else if (((Button) sender).Tag as string == "east")
			{
				direction = CommonLib.HelperCode.Direction.East;
				NodeMovedX += OffsetDistance;
			}
			else if (((Button) sender).Tag as string == "south")
			{
				direction = CommonLib.HelperCode.Direction.South;
				NodeMovedY -= OffsetDistance;
			}
			else if (((Button) sender).Tag as string == "west")
			{
				direction = CommonLib.HelperCode.Direction.West;
				NodeMovedX -= OffsetDistance;
			}

			SelectedSweepProfile.moveNodesBy(OffsetDistance, direction);
		}

		#endregion OffsetVisible

		private void radioButton_Click(object sender, RoutedEventArgs e)
		{
			updateSelectedNodeStates();
		}

		/// <summary>
		/// Assigning a temporary SweepNode and then the original value again produces two real
		/// changes. A plain reassignment of the same value would raise no change, so this makes
		/// bindings on SelectedNode update after its curves are replaced.
		/// </summary>
		public void updateSelectedNodeStates()
		{
			var temp = SelectedNode; //Temp save the selection

			SelectedNode = new SweepNode(); //empty data
			SelectedNode = temp; //assign back. This works because messy/broken WPF
		}

		/// <summary>
		/// Tells loadHandleValues which handle to leave as a placeholder: Left drops the left
		/// entry, Right drops the right entry, Center keeps both.
		/// </summary>
		public enum Direction : byte
		{
			Left,
			Center,
			Right
		}
	}
}
