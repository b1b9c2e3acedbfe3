/*
 * Hosts the sweep-line editing window, which plots the selected line's design height against the
 * source surface elevation along its length. Tab changes, overlay property changes and recursive
 * line changes all call Kick on a throttle, and the throttle runs tryRedrawElevationPlotData. That
 * method rebuilds the plot model through initElevtationPlot when it has been nulled, then refills
 * the design, elevation, cut, guide, padding and intersection series from the overlay's current
 * state. On the longitudinal tab, design vertices are draggable annotations whose edits go back to
 * the overlay through MovePoint and the vertex commands. Closing without OK asks for confirmation
 * and rolls geometry back to the overlay's original state, and dropped linework is imported as new
 * lines.
 */
using ControlLayerManagement;
using ControlLayerManagement.Models;
using CommonLib.HelperCode;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CommonWindows.HelperCode;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using CommonLib;
using System.Windows.Threading;
using Dispatcher = System.Windows.Threading.Dispatcher;
using System.Threading;
using OxyPlot;
using OxyPlot.Series;
using OxyPlot.Axes;
using OxyPlot.Annotations;
using GongSolutions.Wpf.DragDrop;
using System.ComponentModel;
using MapLib;
using System.Runtime.CompilerServices;
using Shapes2DHelper;
using static NGettext.Wpf.Translation;
using MapLib.Models;
using Microsoft.ApplicationInsights;
using System.IO;
using MapLib.Design_Tools;

namespace ControlOverlays.SurfaceSweepTool
{
	/// <summary>
	/// Interaction logic for Window_SurfaceSweep.xaml
	/// </summary>
	public partial class WindowSweepSurface : NotifyableWindow, IDropTarget
	{
		/// <summary>
		/// Set to true in the constructor and cleared only by buttonOk_Click after changes persist.
		/// Every other way of closing is therefore treated by onClosing as a discard that needs a
		/// rollback.
		/// </summary>
		public bool IsCancelled { get; private set; }

		/// <summary>
		/// Null when the DataContext is not a SweepSurfaceOverlay. Most handlers below use it
		/// directly, so they expect the DataContext to be set before they run.
		/// </summary>
		private SweepSurfaceOverlay _data => DataContext as SweepSurfaceOverlay;
		/// <summary>
		/// Collapses bursts of Kick calls from many handlers into runs of
		/// tryRedrawElevationPlotData.
		/// </summary>
		internal DispatcherThrottle _plotRedrawThrottle;
		
		/// <summary>
		/// One model serves both plot tabs. tabControl_SelectionChanged sets it to null so the next
		/// redraw builds a fresh model and attaches it to the plot control of the newly selected
		/// tab.
		/// </summary>
		private PlotModel _elevationPlotModel;
		
		/// <summary>
		/// Holds two invisible points placed just outside the data extent, so auto-scaled axes
		/// leave a small margin around the drawn lines.
		/// </summary>
		private LineSeries _zoomPaddingSeries;
		private LineSerisInterpolateTracker _designLineSeries;
		/// <summary>
		/// Holds one annotation per vertex of SelectedSweepLine.Points, in the same order. The drag
		/// code relies on that order to map an annotation index back to a vertex, and the hover
		/// code uses the annotation positions as hit targets.
		/// </summary>
		private List<TextAnnotation> _designPointsAnnotations;
		private LineSerisInterpolateTracker _elevationSeries;
		private LineSerisInterpolateTracker _minCutBestFitSeries;
		private LineSerisInterpolateTracker _maxCutBestFitSeries;
		private LineSerisInterpolateTracker _minCutGuideSeries;
		private LineSerisInterpolateTracker _maxCutGuideSeries;
		/// <summary>
		/// Labels for crossings with other sweep lines, kept here so each redraw can remove the
		/// previous set from the model.
		/// </summary>
		private readonly List<TextAnnotation> _intersectionPointAnnotations = new List<TextAnnotation>();
		/// <summary>
		/// Grade labels and the height line drawn around one vertex while it is hovered or dragged.
		/// clearSlopes removes them.
		/// </summary>
		private readonly List<Annotation> _slopesAnnotations = new List<Annotation>();
		/// <summary>
		/// Star markers at the same crossings as _intersectionPointAnnotations, filled by the
		/// parallel loop under a lock.
		/// </summary>
		private LineSeries _intersectionPoints;
		/// <summary>
		/// Makes the no-surface message appear once. data_PropertyChanged resets it when a surface
		/// becomes available again.
		/// </summary>
		private bool _hasShownNoElevationWarning = false;
		/// <summary>
		/// Sets the Douglas-Peucker tolerance as vertical range divided by this value. For example,
		/// a range of 40 units gives a tolerance of 0.002 units.
		/// </summary>
		private const int MAX_PLOT_VERTICAL_PIXELS = 20_000;
		/// <summary>
		/// Lets tabControl_SelectionChanged ignore SelectionChanged events that leave the tab index
		/// unchanged, such as those bubbling up from selectors inside the tabs.
		/// </summary>
		private int _lastSelectedIndex;

		#region Constructor

		public WindowSweepSurface()
		{
			// The throttle is built first so that any handler calling Kick after this point finds
			// it set.
			_plotRedrawThrottle = new DispatcherThrottle(50, tryRedrawElevationPlotData);
			base.Title = Naming.SweepTool;
			InitializeComponent();
			// The sidebar's add-path button reuses the same handler as adding a line from this
			// window.
			sweepLineSelector.addPathButton.Click += buttonAddDrain_Click;
			IsCancelled = true;

			// Copies zoom changes on the import/export profile plot onto the elevation plot. The
			// opposite direction is wired inside initElevtationPlot.
			importExportPlot.XAxisChanged += importExportPlot_XAxisChanged;

			Loaded += onLoaded;
			Closing += onClosing;
			Closed += onClosed;
		}

		private void redrawPlotEvent(object sender, SelectionChangedEventArgs e)
		{
			_plotRedrawThrottle.Kick();
		}

		/// <summary>
		/// SyncAxisZoom reports whether it changed the target axis. The plot is invalidated only in
		/// that case, and false skips a data refresh.
		/// </summary>
		private void importExportPlot_XAxisChanged(object sender, AxisChangedEventArgs e)
		{
			if (sender is LinearAxis axis)
			{
				var elevationAxis = _elevationPlotModel?.Axes?.FirstOrDefault(a => a.Position == AxisPosition.Bottom || a.Position == AxisPosition.Top) as LinearAxisWithZoomSync;
				if (elevationAxis != null && OxyplotHelpers.SyncAxisZoom(axis, elevationAxis))
					_elevationPlotModel.InvalidatePlot(false);
			}
		}

		private bool _isEditingLongitudinal => elevationsTab?.IsSelected ?? false;
		private bool _isEditingSweepProfiles => sweepEditorTab?.IsSelected ?? false;
		/// <summary>
		/// Builds a new model only when none exists or neither plot tab is selected. The model goes
		/// to elevationPlot on the longitudinal tab and to longitudinalPreviewPlot on the sweep
		/// editor tab; if neither tab is selected, setup stops after the bare model is stored.
		/// Series are added in draw order, and the vertex editing handlers are wired only on the
		/// longitudinal tab.
		/// </summary>
		private void initElevtationPlot()
		{
			if (_elevationPlotModel != null && (_isEditingLongitudinal || _isEditingSweepProfiles))
				return; // Already set up
			var distanceUnit = Units.CurrentLengthUnitAbbreviation(); 
			// The doubled braces leave placeholders such as {2:N2} and {Elevation:N2} in the
			// string for the tracker to fill; only the unit abbreviation is inserted here.
			var minMaxTracker = $"Dist from A {{2:N2}}{distanceUnit}\n\nSource Surface:\t{{Elevation:N2}}{distanceUnit} ({{ElevationGrade:N4}}%)\nDesign:\t\t{{Design:N2}}{distanceUnit} ({{DesignGrade:N4}}%)\nDifference:\t{{DesignMinusElevation:N2}}{distanceUnit}"; 

			var model = _elevationPlotModel = new PlotModel
			{
				LegendPosition = LegendPosition.TopRight,
				LegendBackground = OxyColor.FromAColor(0xCC, OxyColors.White),
			};

			// Read once so the axis visibility set below matches the tab the model was attached
			// to.
			bool editingSweepProfiles = _isEditingSweepProfiles;
			if (_isEditingLongitudinal)
				elevationPlot.Model = model;
			else if (editingSweepProfiles)
				longitudinalPreviewPlot.Model = model;
			else
				return;

			// Axes are hidden in the sweep editor preview, where the plot is only a small
			// overview.
			var axisY = new LinearAxis
			{
				LabelFormatter = y => y.ToString("#,##0.##") + distanceUnit,
				IsAxisVisible = !editingSweepProfiles,
				Angle = -90,
			};

			// The bottom axis is distance from point A, so it starts at 0.
			var axisX = new LinearAxisWithZoomSync
			{
				Position = AxisPosition.Bottom,
				LabelFormatter = x => x.ToString("#,##0.##") + distanceUnit,
				IsAxisVisible = !editingSweepProfiles,
				Minimum = 0,
			};

			// Pushes this plot's zoom onto the import/export profile plot, which is repainted only
			// when the sync actually changed its axis.
			axisX.AxisChanged += (s, e) =>
			{
				var axis = importExportPlot.ProfileModel?.Axes?.FirstOrDefault(a => a.Position == AxisPosition.Bottom || a.Position == AxisPosition.Top) as LinearAxisWithZoomSync;
				if (axis == null) return;

				if (!OxyplotHelpers.SyncAxisZoom(axisX, axis))
					return; // no change

				importExportPlot.ProfileModel.InvalidatePlot(false);
			};



			model.Axes.Add(axisY);
			model.Axes.Add(axisX);

			// OxyPlot draws series in collection order, so the wide grey guides go first and sit
			// underneath the thinner lines added after them.
			_minCutGuideSeries = model.Series.AddR(new LineSerisInterpolateTracker
			{
				Title = "Min Cut Guide",
				RenderInLegend = false,
				LineStyle = LineStyle.Dot,
				Color = OxyColors.LightGray,
				StrokeThickness = 6,
			}); 
			// In the tracker, {0} is the series title and {4} the y value, followed by the shared
			// distance and difference block.
			_minCutGuideSeries.TrackerFormatString =$"{{0}}: {{4:0.##}}{distanceUnit}{Environment.NewLine}{minMaxTracker}";
			_maxCutGuideSeries = model.Series.AddR(new LineSerisInterpolateTracker
			{
				Title = "Max Cut Guide",
				RenderInLegend = false,
				LineStyle = LineStyle.DashDotDot,
				Color = OxyColors.LightGray,
				StrokeThickness = 6,
			}); 
			_maxCutGuideSeries.TrackerFormatString =$"{{0}}: {{4:0.##}}{distanceUnit}{Environment.NewLine}{minMaxTracker}";

			_minCutBestFitSeries = model.Series.AddR(new LineSerisInterpolateTracker
			{
				Title = "Min Cut",
				RenderInLegend = false,
				LineStyle = LineStyle.Dot,
				Color = OxyColors.Black,
				StrokeThickness = 2,
				Tag = "MinCut"
			});
			_minCutBestFitSeries.TrackerFormatString = $"{{0}}: {{4:0.##}}{distanceUnit}{Environment.NewLine}{minMaxTracker}";
			_maxCutBestFitSeries = model.Series.AddR(new LineSerisInterpolateTracker
			{
				Title = "Max Cut",
				RenderInLegend = false,
				LineStyle = LineStyle.DashDashDot,
				Color = _minCutBestFitSeries.Color,
				StrokeThickness = 2,
				Tag = "MaxCut"
			});
			_maxCutBestFitSeries.TrackerFormatString =$"{{0}}: {{4:0.##}}{distanceUnit}{Environment.NewLine}{minMaxTracker}";

			// A new model starts with an empty list, so redrawDesignLine creates fresh annotations
			// and adds them to it instead of reusing ones owned by a discarded model.
			_designPointsAnnotations = new();

			_designLineSeries = new()
			{
				Color = OxyColors.Green, 
				Title= "Design", 
				Tag = "Design", 
			}; 
			_designLineSeries.TrackerFormatString = minMaxTracker;
			model.Series.Add(_designLineSeries);
			
			_elevationSeries = new()
			{
				Color = OxyColors.Blue,
				Title = "Elevation",
				Tag = "Elevation", 
			}; 
			_elevationSeries.TrackerFormatString = minMaxTracker;
			model.Series.Add(_elevationSeries);

			_zoomPaddingSeries = new()
			{
				Color = OxyColors.Transparent, 
				LineStyle = LineStyle.None
			};
			// Added after the visible series and filled later from their extent in
			// tryRedrawElevationPlotData.
			model.Series.Add(_zoomPaddingSeries);

            _intersectionPoints = model.Series.AddR(new LineSeries
            {
                Title = "Intersections",
                LineStyle = LineStyle.None,
                Color = OxyColors.Black,
                MarkerType = MarkerType.Star,
                MarkerSize = 4,
                MarkerStroke = OxyColors.Black,
                MarkerStrokeThickness = 1
            });

			// A right click on empty plot area, not on a line series, builds a one-item context
			// menu that resets all axes. The menu is detached when it closes, so each right click
			// builds a new one. It is always placed on elevationPlot.
			model.MouseDown += (s, e) =>
			{
				if (e.ChangedButton != OxyMouseButton.Right)
					return;
				if ( e.HitTestResult?.Element is LineSeries)
					return;

				var menuItem2 = new MenuItem()
				{
					Header = "Zoom to all"
				};
				menuItem2.Click += (sender, rea) =>
				{
					model.ResetAllAxes();
					model.InvalidatePlot(true);
				};

				elevationPlot.ContextMenu = new ContextMenu();
				elevationPlot.ContextMenu.Items.Add(menuItem2);

				elevationPlot.ContextMenu.Closed += (sender, rea) =>
				{
					elevationPlot.ContextMenu = null;
				};
			};

			if (_isEditingLongitudinal)
			{
				// A single-point series that marks where a left click on the design line would
				// insert a vertex. MouseMove fills or clears it.
				LineSeries addingPositionMarker = new ()
				{
					MarkerType = MarkerType.Circle,
					MarkerSize = 4,
					MarkerFill = OxyColors.DarkRed,
					MarkerStrokeThickness = 1
				};
				model.Series.Add(addingPositionMarker);
				// Only a single left click inserts, and only when the marker is showing. Marker
				// coordinates are in display units and are converted to meters before use.
				_designLineSeries.MouseDown += (s, e) =>
				{
					if (e.ChangedButton != OxyMouseButton.Left || e.ClickCount == 2)
						return;
					if (!addingPositionMarker.Points.Any())
						return;
					// insert a new point in the design at the location of the new marker

					double distance = Units.ChosenLengthUnits2Meters(addingPositionMarker.Points[0].X), 
						height = Units.ChosenLengthUnits2Meters(addingPositionMarker.Points[0].Y);

					System.Windows.Point newPoint;
					int newPointPointSegment;
					// For a manual design the vertices are the line itself, so the point and its
					// segment come straight from Points2D.
					if (_data.SelectedSweepLine.LongitudinalDesign.CreateMethod == DrainCreateMethod.Manual)
					{
						newPoint = _data.SelectedSweepLine.Points2D.PointAtDistanceAlongLine(distance);
						_data.SelectedSweepLine.Points2D.GetNearestSegmentOfLine(newPoint, out newPointPointSegment);
					}
					else
					{
						// For a generated design the point is found on the design's own points.
						// The segment index counts points tagged true up to the insertion segment,
						// minus one. For example, tags true, false, true, false and insertion
						// segment 2 give Take(3) with two trues, so segment 1.
						newPoint = _data.SelectedSweepLine.LongitudinalDesign.Points.To2dPoints().PointAtDistanceAlongLine(distance, out var longitudinalInsertionSegment);
						newPointPointSegment = _data.SelectedSweepLine.LongitudinalDesign.Points.Take(longitudinalInsertionSegment + 1).Count(p =>
							     p.Tag is true) - 1;
					}

					// Converts the per-line segment index into an index across all lines of the
					// overlay, which the vertex command works with.
					var overallIndex = _data.GetTotalPointIndex(newPointPointSegment, _data.SelectedSweepLine);

					Commands.InsertVertex.Execute(Tuple.Create(_data, overallIndex, overallIndex + 1, newPoint), ((_data.Editor as SweepSurfaceEditor)!.MapControl));

					// After insertion the new vertex sits at newPointPointSegment + 1. In manual
					// mode it is then raised to the clicked height, because the inserted point
					// carries no height.
					if (_data.SelectedSweepLine.LongitudinalDesign.CreateMethod == DrainCreateMethod.Manual)
					{
						_data.MovePoint(newPointPointSegment + 1, newPoint, _data.SelectedSweepLine, height);
					}
					
				};

				// Holds the x under the mouse in plot units and is reset to NaN when the mouse
				// leaves the plot.
				double DirtBalanceMarkerDistance = double.NaN;

				model.MouseLeave += (s, e) =>
				{
					DirtBalanceMarkerDistance = double.NaN;
				};

				// Works in screen pixels, using the vertex annotations as a polyline. Within 35
				// pixels of it, the code shows either the insertion marker or, when also within 7
				// pixels (35 / 5 in integer division) of a vertex, a resize cursor with grade
				// labels. Slopes are cleared on every move unless only the left button is held, so
				// labels persist while a vertex is dragged.
				model.MouseMove += (s, e) =>
				{
					var point2 = _designLineSeries.InverseTransform(e.Position);
					var mouseLocation = new System.Windows.Point(e.Position.X, e.Position.Y);
					DirtBalanceMarkerDistance = point2.X;

					var annotationPoints = _designPointsAnnotations.Select(annotation => _designLineSeries.Transform(((TextualAnnotation)annotation).TextPosition)).Select(p => new System.Windows.Point(p.X, p.Y)).ToList();

					// check if we are near a segment
					var ( nearestPointOnSegment, (segmentStart, segmentEnd) ) = annotationPoints.GetNearestPointAndSegmentOnLine(mouseLocation, out int nearestIndex);

					const int SMALLER_THAN_THIS = 35;
					if (!MouseHelpers.IsOnlyLeftPressed)
						clearSlopes();
					if ((nearestPointOnSegment - mouseLocation).Length < SMALLER_THAN_THIS)
					{
						this.elevationPlot.Cursor = System.Windows.Input.Cursors.Hand;
						addingPositionMarker.Points.Clear();
						// we are near - however we shouldn't show it when we are near a point too
						bool showAdd = true;
						foreach (var aPoint in annotationPoints)
						{
							if ((nearestPointOnSegment - aPoint).Length < SMALLER_THAN_THIS / 5)
								showAdd = false;
						}
						if (showAdd)
						{
							elevationPlot.Cursor = System.Windows.Input.Cursors.Hand;
							var dataPoint2 = _designLineSeries.InverseTransform(new ScreenPoint(mouseLocation.X, mouseLocation.Y));

							// The marker is snapped in data space onto the design series, which
							// may have been simplified, so it lies on the drawn line.
							var nearest = _designLineSeries.Points.Select(dataPoint => new System.Windows.Point(dataPoint.X, dataPoint.Y)).GetNearestPointOnLine(new System.Windows.Point(dataPoint2.X, dataPoint2.Y));
							addingPositionMarker.Points.Add(new DataPoint(nearest.X, nearest.Y));
						}
						else
						{
							elevationPlot.Cursor = System.Windows.Input.Cursors.SizeNS;
							// Picks whichever end of the hovered segment is closer. For example,
							// 10 pixels from the start and 20 from the end gives nearestIndex.
							int end = ((nearestPointOnSegment - segmentStart).Length < (segmentEnd - nearestPointOnSegment).Length) ? nearestIndex : nearestIndex + 1;
							if (!MouseHelpers.IsOnlyLeftPressed)
								drawSlopes( end);
						}
					}
					else
					{
						addingPositionMarker.Points.Clear();
						elevationPlot.Cursor = System.Windows.Input.Cursors.Arrow;
					}

					model.InvalidatePlot(false);
				};
			}

			// A new model fits all axes to its content once before its first render.
			model.ResetAllAxes();
			elevationPlot.UpdateLayout();
			model.InvalidatePlot(true);
		}

		/// <summary>
		/// Creates a vertex annotation whose drag state, the vertex index and the grab offset, is
		/// held in this closure. MouseDown picks the vertex annotation nearest the click, not
		/// necessarily this one. A left click switches the design to manual and starts a drag,
		/// while a right click deletes the vertex through the command. MouseMove previews the new
		/// height and MouseUp commits it.
		/// </summary>
		private TextAnnotation initDraggablePointAnnotation()
		{
			var textAnnotation = new TextAnnotation();
			textAnnotation.TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Center;
			textAnnotation.TextVerticalAlignment = OxyPlot.VerticalAlignment.Middle;
			textAnnotation.TextColor = OxyColors.Navy;
			
			textAnnotation.StrokeThickness = 0;

			int indexOfPointToMove = -1;
			ScreenVector _deltaOfPointToMove = new ScreenVector(0,0);


			textAnnotation.MouseDown += (s, e) =>
			{
				var nearest = _designLineSeries.GetNearestPoint(e.Position, false);

				double minDistance = double.MaxValue;

				int nearestPointIndex = -1;
				for (int i = 0; i < _designPointsAnnotations.Count; i++)
				{
					// Measures screen distance from the click to each vertex annotation. Only the
					// ordering matters here, because the smallest value decides the vertex.
					double thisDistance = Units.ChosenLengthUnits2Meters((_designLineSeries.Transform(((TextualAnnotation)_designPointsAnnotations[i]).TextPosition) - e.Position).Length);
					if (thisDistance < minDistance)
					{
						minDistance = thisDistance;
						nearestPointIndex = i;
					}
				}

				if (e.ChangedButton == OxyMouseButton.Left)
				{
					// Dragging a vertex height turns any generated design into a manual one, so
					// the dragged heights become the design.
					_data.SelectedSweepLine.LongitudinalDesign.CreateMethod = DrainCreateMethod.Manual;
					indexOfPointToMove = nearestPointIndex; // our annotation contains the index too! - that way we can di it easily - note this shouldn't be point total index when we have a profile point over multiple segments - but that isn't doable with our annotation here atm - so its ok.
					// Keeps the gap between the grabbed point and the cursor, so the vertex moves
					// with the mouse instead of jumping to it.
					_deltaOfPointToMove = (e.HitTestResult.NearestHitPoint - e.Position);

					_designLineSeries.LineStyle = LineStyle.DashDot;
					e.Handled = true;
				}
				else if (e.ChangedButton == OxyMouseButton.Right)
				{
					int totalIndex = _data.GetTotalPointIndex(nearestPointIndex, _data.SelectedSweepLine);
					Commands.DeleteVertex.Execute(Tuple.Create<LayerVariables, int>(_data, totalIndex), ((SweepSurfaceEditor)_data.Editor).MapControl);
					// Left unhandled so the event can continue to the plot's other handlers.
					e.Handled = false;
				}
			};

			// Stored in a variable so the error path in MouseMove can end a drag with the same
			// cleanup. The commit keeps the vertex's X and Y and changes only its height,
			// converted from display units to meters.
			EventHandler<OxyMouseEventArgs> textAnnotationMouseUp = (s, e) =>
			{
				if (indexOfPointToMove >= 0)
				{
					var point2 = _designLineSeries.InverseTransform(e.Position + _deltaOfPointToMove);
					var point1 = _data.SelectedSweepLine.Points.ElementAt(indexOfPointToMove);
					_data.MovePoint(indexOfPointToMove, point1.ToPoint(), null, Units.ChosenLengthUnits2Meters(point2.Y));
				}

				indexOfPointToMove = -1;
				_designLineSeries.LineStyle = LineStyle.Solid;
				this.elevationPlot.InvalidatePlot(false);

				e.Handled = true;
				_deltaOfPointToMove = new ScreenVector(0,0);
			};
			textAnnotation.MouseUp += textAnnotationMouseUp;
			// Previews on a copy of the vertex list, so nothing reaches the overlay until MouseUp.
			textAnnotation.MouseMove += (s, e) =>
			{
				if (indexOfPointToMove >= 0)
				{
					// If the vertex count changes during a drag, for example through undo, the
					// index goes out of range. The drag is then ended without committing a
					// height.
					try
					{
						var point2 = _designLineSeries.InverseTransform(e.Position + _deltaOfPointToMove);
						var points = _data.SelectedSweepLine.Points.ToList();
						var point1 = points[indexOfPointToMove];
						points[indexOfPointToMove] = new Point3D(point1.X, point1.Y, Units.ChosenLengthUnits2Meters(point2.Y));
						redrawDesignLine(points);
						drawSlopes(indexOfPointToMove);
						_elevationPlotModel.InvalidatePlot(false);
					}
					catch (ArgumentOutOfRangeException) { indexOfPointToMove = -1; textAnnotationMouseUp(null, new OxyMouseEventArgs());
					}
					catch (IndexOutOfRangeException) { indexOfPointToMove = -1; textAnnotationMouseUp(null, new OxyMouseEventArgs()); }
				}
				e.Handled = true;
			};
			return textAnnotation;
		}


		/// <summary>
		/// Always clears first, so an index of -1 or one beyond the last annotation leaves nothing
		/// drawn. Otherwise it labels the grades of the segments before and after the vertex at
		/// their midpoints. It also draws a horizontal line from the left axis edge to the vertex
		/// with its height as text.
		/// </summary>
		private void drawSlopes(int index)
		{
			clearSlopes();
			if (index == -1 || index > _designPointsAnnotations.Count - 1)
				return;
		
			// The semi-transparent white background keeps the labels readable over the lines
			// beneath them.
			var color = OxyColor.FromArgb(0xAF, 0xFF, 0xFF, 0xFF);
			var point = _designPointsAnnotations[index].TextPosition;

			if (index >= 1)
			{
				var prevPoint = _designPointsAnnotations[index - 1].TextPosition;

				var length = point.X - prevPoint.X;
				// The annotation positions are in data units with up positive, so a rise gives a
				// positive grade. For example, a rise of 2 over a run of 50 gives (2/50)·100,
				// which is 4%.
				var grade = (point.Y - prevPoint.Y) / length * 100; // up is positive on the vertical axis, so rising segments give positive grades

				_slopesAnnotations.Add(new TextAnnotation
				{
					Tag = "slopeAnnotation",
					Text = $"{grade:N2}%{Environment.NewLine}{gradeToRatio(grade)}",
					Background = color,
					Stroke = OxyColors.Transparent,
					TextPosition = new DataPoint((prevPoint.X + point.X) / 2, (prevPoint.Y + point.Y) / 2),
					Selectable = false,
				});
			}

			if (index < _designPointsAnnotations.Count - 1)
			{
				var nextPoint = _designPointsAnnotations[index + 1].TextPosition;

				var length = nextPoint.X - point.X;
				var grade = (nextPoint.Y - point.Y) / length * 100; // up is positive on the vertical axis, so rising segments give positive grades

				_slopesAnnotations.Add(new TextAnnotation
				{
					Tag = "slopeAnnotation",
					Text = $"{grade:N2}%{Environment.NewLine}{gradeToRatio(grade)}",
					Background = color,
					Stroke = OxyColors.Transparent,
					TextPosition = new DataPoint((point.X + nextPoint.X) / 2, (point.Y + nextPoint.Y) / 2),
					Selectable = false,
				});
			}

			// Because MaximumX is the vertex x, the horizontal line stops at the vertex instead of
			// crossing the whole plot.
			var currentLineHeight = new LineAnnotation()
			{
				Color = OxyColors.DarkRed,
				StrokeThickness = 0.5,
				Type = LineAnnotationType.Horizontal,
				MaximumX = point.X,
				Y = point.Y,
				Tag = "drawlineAnnotation",
				TextPosition = new DataPoint(_designLineSeries.XAxis.ActualMinimum , point.Y),
				Text = $" {point.Y:N2}{Units.CurrentLengthUnitAbbreviation()}",
				TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Left, 
				Selectable = false,
			};

			_slopesAnnotations?.Add(currentLineHeight);

			_elevationPlotModel?.Annotations.AddAll(_slopesAnnotations);
		}

		/// <summary>
		/// Rounds the absolute ratio to whole numbers above 10 and to one decimal above 1, and
		/// leaves smaller values to the two-decimal format. The sign is taken from the percentage.
		/// For example, 12.345 becomes "1/12", 3.46 becomes "1/3.5" and 0.456 becomes "1/0.46".
		/// </summary>
		private string gradeToRatio(double percentage)
		{
			double descr = Math.Abs(UnitConversions.Percent2Ratio(percentage));
			if (descr > 10)
				descr = Math.Round(descr, 0);
			else if (descr > 1)
				descr = Math.Round(descr, 1);
			string isNegative = percentage >= 0 ? "" : "-";
			return $"{isNegative}1/{descr:#,##0.##}";
		}

		private void clearSlopes()
		{
			if (_elevationPlotModel?.Annotations is null || _slopesAnnotations is null)
				return;

			// Removes only the slope annotations, so the vertex, profile and crossing annotations
			// stay on the model.
			_elevationPlotModel.Annotations.RemoveAll(_slopesAnnotations);
			_slopesAnnotations.Clear();
		}

		#endregion
		#region Project Related

		/// <summary>
		/// Runs from the throttle and checks the token between stages so a cancelled run can stop
		/// early. The order is: make sure a model exists, warn when there is no surface, then
		/// rebuild the design and elevation lines. After that it sets the drain warning, the cut,
		/// guide and padding series and the profile markers, and on the longitudinal tab the
		/// crossing labels.
		/// </summary>
		private void tryRedrawElevationPlotData(CancellationToken cancellationToken = default)
		{
			var data = _data;
			if (elevationsTab?.IsSelected != true && sweepEditorTab?.IsSelected != true)
				return;

			initElevtationPlot();

			if (data.SelectedSurface == null)
			{
				if (!_hasShownNoElevationWarning)
					System.Windows.MessageBox.Show("There doesn't seem to be any elevation surfaces. We can't apply a design in this state. If you just deleted a surface you can bring it back by pressing ctrl+z.");

				_hasShownNoElevationWarning = true;

				return;
			}

			cancellationToken.ThrowIfCancellationRequested();
			var selectedSweepLine = data.SelectedSweepLine;
			var manualPoints = selectedSweepLine?.Points?.ToList();
			if (_elevationPlotModel == null || manualPoints is null || !manualPoints.Any()) return;

			// The design's old end distance, or 0 before the first draw. At the later axis-reset
			// check, a line now shorter by more than one unit resets the axes. For example, 250
			// falling to 120 resets them, while a longer line does not.
			double lastIndex = _designLineSeries.Points.LastOrDefault().X;
			var longitudinalDesign = data.SelectedSweepLine.LongitudinalDesign;

			redrawDesignLine(manualPoints);
			redrawElevationLine(data, _elevationSeries, manualPoints);


			if (sweepEditorTab.IsSelected && _designLineSeries.Points.Any())
			{
				drainWarningsButton.Visibility = Visibility.Hidden;

				// Checks only drain profiles that are still generated automatically. The elevation
				// series is split into runs between NaN gaps.
				if (_data.SelectedSweepLine.Profiles.OfType<SweepProfileWithDrainByNumbers>().Any(p => p.IsDrain && !p.EditSweepProfileNodesDirectly && !p.ManuallyUpdatedProfile))
				{
					var designPoints =
						_designLineSeries.Points.Select(p => new System.Windows.Point(p.X, p.Y)).ToList();
					var elevationLines = _elevationSeries.Points.SkipWhile(p => double.IsNaN(p.Y));
					while (elevationLines.Any())
					{
						var thisSet = elevationLines.TakeWhile(p => !double.IsNaN(p.Y));
						elevationLines = elevationLines.SkipWhile(p => !double.IsNaN(p.Y)).SkipWhile(p=>double.IsNaN(p.Y));
						if (thisSet.Any())
						{

							var designHeightAtPos = designPoints.PointAtDistanceAlongLine((thisSet.First()).X).Y;
							// Warns when a run starts with the surface less than 0.001 above the
							// design, or when the surface crosses the design anywhere in the run.
							bool atStart = !thisSet.Any() || (thisSet.First().Y - designHeightAtPos) < 0.001;


							// Drops crossings whose two matched segments start at the same point,
							// so shared vertices do not count as crossings.
							var intersectionPoints = designPoints.FindIntersections(thisSet.Select(p => new System.Windows.Point(p.X, p.Y))).Where(
								result => result.Item2.Item1.X != result.Item3.Item1.X || result.Item2.Item1.Y != result.Item3.Item1.Y).ToList();

							bool shouldWarn =
								atStart || intersectionPoints.Any();
							drainWarningsButton.Visibility =
								shouldWarn ? Visibility.Visible : Visibility.Collapsed;

							// Stops at the first warning. Otherwise the last run checked decides
							// whether the button is collapsed.
							if (shouldWarn)
								break;
						}
					}
				}

			}

			_minCutBestFitSeries.Points.Clear();
			_maxCutBestFitSeries.Points.Clear();
			_minCutBestFitSeries.RenderInLegend = _maxCutBestFitSeries.RenderInLegend = _intersectionPoints.RenderInLegend = false;
			// Draws the best-fit bounds as the elevation shifted down by the minimum and maximum
			// cut, rounded to 0.001 display units. For example, an elevation of 100 with a minimum
			// cut of 0.5 gives 99.5.
			if (_isEditingLongitudinal && longitudinalDesign.CreateMethod == DrainCreateMethod.BestFit)
			{
				double minCut = Units.Meters2ChosenLengthUnits(longitudinalDesign.BestFitMinCut).RoundToNearest(0.001), 
					maxCut = Units.Meters2ChosenLengthUnits(longitudinalDesign.BestFitMaxCut).RoundToNearest(0.001);

				_minCutBestFitSeries.Points.AddRange(_elevationSeries.Points.Select(point => new DataPoint(point.X, point.Y - minCut)));
				_maxCutBestFitSeries.Points.AddRange(_elevationSeries.Points.Select(point => new DataPoint(point.X, point.Y - maxCut)));

				_minCutBestFitSeries.RenderInLegend = _maxCutBestFitSeries.RenderInLegend = _intersectionPoints.RenderInLegend = true;
			}

			_minCutGuideSeries.Points.Clear();
			_maxCutGuideSeries.Points.Clear();
			// Each guide appears in the legend, and gets points, only when its setting is enabled.
			_minCutGuideSeries.RenderInLegend = longitudinalDesign.MinCutGuideUse;
			_maxCutGuideSeries.RenderInLegend = longitudinalDesign.MaxCutGuideUse;
			if (longitudinalDesign.MinCutGuideUse)
			{
				double minCut = Units.Meters2ChosenLengthUnits(longitudinalDesign.MinCutGuide).RoundToNearest(0.001);
				_minCutGuideSeries.Points.AddRange(_elevationSeries.Points.Select(point => new DataPoint(point.X, point.Y - minCut)));
			}

			cancellationToken.ThrowIfCancellationRequested();
			if (longitudinalDesign.MaxCutGuideUse)
			{
				double maxCut = Units.Meters2ChosenLengthUnits(longitudinalDesign.MaxCutGuide).RoundToNearest(0.001);
				_maxCutGuideSeries.Points.AddRange(_elevationSeries.Points.Select(point => new DataPoint(point.X, point.Y - maxCut)));
			}
			cancellationToken.ThrowIfCancellationRequested();


			// The extent is taken over every data series, including the crossing markers from the
			// previous run, which are cleared further down.
			double xMin = double.MaxValue;
			double yMin = double.MaxValue;
			double xMax = double.MinValue;
			double yMax = double.MinValue;

			_zoomPaddingSeries.Points.Clear();
			foreach (var point in _elevationPlotModel.Series.OfType<DataPointSeries>().SelectMany(s => s.Points))
			{
				if (point.X < xMin)
					xMin = point.X;
				if (point.Y < yMin)
					yMin = point.Y;
				if (point.X > xMax)
					xMax = point.X;
				if (point.Y > yMax)
					yMax = point.Y;
			}

			// Pads by range divided by 70 meters horizontally and 50 meters vertically, in display
			// units. For example, with meters, 0–700 by 90–140 adds 10 and 1.
			_zoomPaddingSeries.Points.Add(new DataPoint(xMin - (xMax - xMin) / Units.Meters2ChosenLengthUnits(70),
				yMin - (yMax - yMin) / Units.Meters2ChosenLengthUnits(50)));
			_zoomPaddingSeries.Points.Add(new DataPoint(xMax + (xMax - xMin) / Units.Meters2ChosenLengthUnits(70),
				yMax + (yMax - yMin) / Units.Meters2ChosenLengthUnits(50)));

			_elevationPlotModel.IsLegendVisible = _isEditingLongitudinal;

			// Tagged vertical lines mark each profile's distance. They are removed and redrawn
			// each time, and drawn only when the line has at least two profiles.
			_elevationPlotModel.Annotations.RemoveAll(_elevationPlotModel.Annotations.Where(p => p?.Tag?.ToString() == "PROFILEANNOTATION"));
			if (data.SelectedSweepLine.Profiles.CountIsGreaterOrEqualTo(2))
			{
				foreach (var profile in data.SelectedSweepLine.Profiles)
				{
					_elevationPlotModel.Annotations.Add(new LineAnnotation
					{
						X = Units.Meters2ChosenLengthUnits(profile.Distance),
						Type = LineAnnotationType.Vertical,
						Text = profile.Name,
						Color = OxyColors.Gold,
						Tag = "PROFILEANNOTATION"
					});
				}
			}

			_elevationPlotModel.Annotations.RemoveAll(_intersectionPointAnnotations.Cast<Annotation>());
			_intersectionPointAnnotations.Clear();
			_intersectionPoints.Points.Clear();

			if (lastIndex - _designLineSeries.Points.LastOrDefault().X > 1)
				_elevationPlotModel.ResetAllAxes();

			if (_isEditingLongitudinal)
			{ 
				var model = _elevationPlotModel;
				cancellationToken.ThrowIfCancellationRequested();
					
				var currentLine = data.SelectedSweepLine;
				// Compares the selected line with every other line in parallel. Each crossing is
				// labelled with the other line's name at the other line's height there. Shared
				// model and list changes happen under lock(model).
				Parallel.ForEach(data.SweepLines.Except(new []{currentLine}),  new ParallelOptions {CancellationToken = cancellationToken}, comparisonLine =>
				{
					var currentLinePoints = data.SelectedSweepLine.Points2D.ToList();
					var comparisonLinePoints = comparisonLine.Points2D.ToList();

					var intersectionPoints = comparisonLine.Points2D.FindIntersections(currentLinePoints);
					foreach (var (extendingPoint, (referencePointA, referencePointB), _) in intersectionPoints)
					{
						cancellationToken.ThrowIfCancellationRequested();
						double elevation = double.NaN;
						var distanceToIntersection = comparisonLine.Points2D.DistanceOfPointAlongLine(extendingPoint);

						// A generated design is interpolated along its drain profile, whose X is
						// distance along the line and Y height. For example, points (40,10) and
						// (60,12) at distance 50 give 11. A crossing beyond the last profile point
						// stays NaN and gets no label.
						if (comparisonLine.LongitudinalDesign?.DrainProfile?.Any() == true &&
						    comparisonLine.LongitudinalDesign.CreateMethod != DrainCreateMethod.Manual)
						{
							var previousPoint = comparisonLine.LongitudinalDesign.DrainProfile.First();
							foreach (var thisPoint in comparisonLine.LongitudinalDesign.DrainProfile)
							{
								if (thisPoint.X >= distanceToIntersection)
								{
									var x1 = (distanceToIntersection - previousPoint.X) / (thisPoint.X - previousPoint.X);
									elevation = previousPoint.Y * (1 - x1) + thisPoint.Y * x1;
									break;
								}

								previousPoint = thisPoint;
							}
						}
						else
						{

							// For manual lines, the vertex Z values at the crossed segment's ends
							// are blended by the crossing's proportion along that segment. If a
							// vertex is repeated, IndexOf returns its first occurrence.
							var proportionOfSegment = (new ValueTuple<System.Windows.Point, System.Windows.Point>(referencePointA, referencePointB)).ProportionOfDistanceAlongSegment(extendingPoint);

							var points3d = comparisonLine.Points2D as IList<System.Windows.Point> ?? comparisonLine.Points2D.ToList();
							var data3d = comparisonLine.Points.ElementAt(points3d.IndexOf(referencePointA));
							var data3d2 = comparisonLine.Points.ElementAt(points3d.IndexOf(referencePointB));
							elevation = data3d.Z * (1 - proportionOfSegment) + data3d2.Z * proportionOfSegment;
						}

						if (!double.IsNaN(elevation))
						{
							var distanceOfIntersection = currentLinePoints.DistanceOfPointAlongLine(extendingPoint);
							lock (model)
							{
								var intersectionAnnotation = model.Annotations.AddR(new TextAnnotation
								{
									TextPosition = new DataPoint(Units.Meters2ChosenLengthUnits(distanceOfIntersection),
										Units.Meters2ChosenLengthUnits(elevation).RoundToNearest(0.001)),
									TextColor = _intersectionPoints.Color,
									Text = comparisonLine.Name,
									Stroke = OxyColors.Transparent,
								});
								cancellationToken.ThrowIfCancellationRequested();

								_intersectionPointAnnotations.Add(intersectionAnnotation);
								_intersectionPoints.Points.Add(intersectionAnnotation.TextPosition);
							}
						}
					}
				});

				cancellationToken.ThrowIfCancellationRequested();
				model.InvalidatePlot(true);
			}
			_elevationPlotModel.InvalidatePlot(true);


		}

		/// <summary>
		/// Samples the surface along the points from LimitSegmentLength with half a cell width. It
		/// keeps a running 2D distance, and heights missing from the surface become NaN. Valid runs
		/// are simplified with the shared tolerance. Each NaN run is reduced to its first and last
		/// point, which keeps the gap and drops the rest.
		/// </summary>
		private static void redrawElevationLine(SweepSurfaceOverlay data, DataPointSeries _elevationSeries, IList<Point3D> points)
		{
			double distanceFromOrigin = 0;
			var prevPoint = points.First();
			double yMin = double.PositiveInfinity;
			double yMax = double.NegativeInfinity;
			
				double defaultResolution_unused = 0;
				// ToList runs the lambda once, in order, which the running distance and prevPoint
				// depend on. The first point is measured against itself, so it sits at distance 0.
				var defaultResolution = points.LimitSegmentLength((data.SelectedSurfaceRaster).CellWidth / 2)
					.Select(point3d =>
					{
						distanceFromOrigin += prevPoint.DistanceBetween2D(point3d);
						prevPoint = point3d;
						double horizontalDistance = Units.Meters2ChosenLengthUnits(distanceFromOrigin);
						double height = Units.Meters2ChosenLengthUnits(data.SelectedSurface.GetElevation(point3d.ToPoint(), true) ?? double.NaN)
							.RoundToNearest(0.001);

						if (height < yMin) yMin = height;

						if (height > yMax) yMax = height;

						return new DataPoint(horizontalDistance, height);
					}).ToList();

				_elevationSeries.Points.Clear();
				double? resolution = default;
				// NaN heights never move yMin or yMax, because comparisons with NaN are false. If
				// every sample is NaN the bounds stay infinite and no simplification is done.
				if (!(double.IsInfinity(yMin) || double.IsInfinity(yMax) || double.IsNaN(yMin) || double.IsNaN(yMax)))
					resolution = (yMax - yMin) / MAX_PLOT_VERTICAL_PIXELS;
			// Each pass removes a valid run, a NaN run or both, so the list shrinks until it is
			// empty.
			while (defaultResolution.Any())
			{
				var connectedPoints = defaultResolution.TakeWhile(p => !double.IsNaN(p.Y)).ToList();
				if (connectedPoints.Any())
				{
					defaultResolution.RemoveRange(0,connectedPoints.Count);

					_elevationSeries.Points.AddRange(!resolution.HasValue ? connectedPoints : connectedPoints.DouglasPeuckerReduction(resolution.Value));
				}

				var unconnectedPoints = defaultResolution.TakeWhile(p => double.IsNaN(p.Y)).ToList();
				if (unconnectedPoints.Any())
				{
					defaultResolution.RemoveRange(0, unconnectedPoints.Count);

					_elevationSeries.Points.Add(unconnectedPoints.First());
					_elevationSeries.Points.Add(unconnectedPoints.Last());
				}
			}
		}

		/// <summary>
		/// Converts line vertices to distance and height in display units. A manual design plots
		/// those vertices, while a generated design plots its drain profile, and a missing profile
		/// kicks the line's update throttle and plots nothing for now. Vertex annotations are
		/// always placed at the vertex heights. The drag preview also calls this with an edited
		/// copy of the points.
		/// </summary>
		private List<DataPoint> redrawDesignLine(IEnumerable<Point3D> manualPoints)
		{
			var longitudinalDesign = _data.SelectedSweepLine.LongitudinalDesign;
			double yMin = double.PositiveInfinity;
			double yMax = double.NegativeInfinity;

			double distanceFromOrigin = 0;
			Point3D prevPoint = manualPoints.First();
			var allPoints = manualPoints.Select(point =>
			{
				distanceFromOrigin += prevPoint.DistanceBetween2D(point);
				prevPoint = point;
				double horizontalDistance = Units.Meters2ChosenLengthUnits(distanceFromOrigin);
				double height = Units.Meters2ChosenLengthUnits(point.Z);;

				if (height < yMin) yMin = height;

				if (height > yMax) yMax = height;

				return new DataPoint(horizontalDistance, height);
			}).ToList();

			if (longitudinalDesign.CreateMethod != DrainCreateMethod.Manual && longitudinalDesign.DrainProfile == null)
				_data.SelectedSweepLine.UpdateThrottle.Kick();

			var dataPointList = (longitudinalDesign.CreateMethod == DrainCreateMethod.Manual ? allPoints : longitudinalDesign.DrainProfile?.Select(point => new DataPoint(Units.Meters2ChosenLengthUnits(point.X), Units.Meters2ChosenLengthUnits(point.Y))) ?? Enumerable.Empty<DataPoint>()).ToList();

			_designLineSeries.Points.Clear();
			double? resolution = default;
			// The tolerance comes from the vertex heights even when the drain profile is what gets
			// plotted.
			if (!(double.IsInfinity(yMin) || double.IsInfinity(yMax) || double.IsNaN(yMin) || double.IsNaN(yMax)))
				resolution = (yMax - yMin) / MAX_PLOT_VERTICAL_PIXELS;
			_designLineSeries.Points.AddRange(!resolution.HasValue ? dataPointList : dataPointList.DouglasPeuckerReduction(resolution.Value));

			int i = 0;
			foreach (var manualPoint in manualPoints)
			{
				if (_designPointsAnnotations.Count <= i)
				{
					_designPointsAnnotations.Add(initDraggablePointAnnotation());
				}

				var annotation = _designPointsAnnotations[i];
				annotation.Text = ABCPointNames.IndexToName(i);
				annotation.TextPosition = allPoints[i];

				i++;
			}

			// Removes annotations left over from a line with more vertices, then adds any new ones
			// to the model.
			foreach(var annotation in _designPointsAnnotations.ToList().Skip(i))
			{
				_designPointsAnnotations.Remove(annotation);
				_elevationPlotModel.Annotations.Remove(annotation);
			}
			foreach (var annotation in _designPointsAnnotations)
			{
				if (!_elevationPlotModel.Annotations.Contains(annotation))
				{
					_elevationPlotModel.Annotations.Add(annotation);
				}
			}

			return allPoints;
		}
		
		/// <summary>
		/// Changes that leave the index the same are ignored. Without a raster the index is not
		/// recorded, so a later event for the same tab is processed again. Nulling the model makes
		/// the next redraw rebuild it for the new tab. On the stats tab in edit mode the design is
		/// applied when it is stale or has no stats yet.
		/// </summary>
		private async void tabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (sender is TabControl tabs &&                                                                       
			    _lastSelectedIndex != tabs.SelectedIndex)                                                          
			{                                                                                                      

				if (_data.SelectedSurfaceRaster is null)
					return;
				_lastSelectedIndex = tabs.SelectedIndex;
				_elevationPlotModel = null;
				_plotRedrawThrottle.Kick();

				if (_editor.EditMode == OverlayEditMode.Edit && IsVisible && statsTab.IsSelected)
				{

					if (_data.RequiresUpdate || string.IsNullOrWhiteSpace(_data.SelectedSweepLine?.Stats))
					
						await _editor.ApplyDesignAsync();
				}
			}
		}
		#endregion
		#region Events

		private void lines_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			refreshNextPreviouLineButtons();
		}

		/// <summary>
		/// When the owner contains the grade design control, the first Undo and Redo bindings found
		/// among the main window's controls are copied here so those shortcuts also work in this
		/// window. The method then sets the sample distance minimum, subscribes the handlers and
		/// raises a synthetic SelectedSweepLine change to draw the first plot.
		/// </summary>
		private void onLoaded(object sender, RoutedEventArgs args)
		{
			if (Owner != null)
			{
				if (UIHelper.FindChild<NotifyableUserControl>(Owner, "gradeDesignCtrl") != null)
				{
					var boundWindowCommands = UIHelper.FindChildren<NotifyableUserControl>(Application.Current.MainWindow, a => a.CommandBindings.Count != 0).ToList();
					var undoBindings = boundWindowCommands.Select(w => w.CommandBindings.Cast<CommandBinding>().FirstOrDefault(c => c.Command == ApplicationCommands.Undo)).FirstOrDefault(b => b != null);
					var redoBindings = boundWindowCommands.Select(w => w.CommandBindings.Cast<CommandBinding>().FirstOrDefault(c => c.Command == ApplicationCommands.Redo)).FirstOrDefault(b => b != null);
					
					CommandBindings.Add(undoBindings);
					CommandBindings.Add(redoBindings);
				}
			}

			SampleDistanceTextBox.Minimum = _data.SelectedSurfaceRaster?.CellWidth ?? 1;
			_data.SetupWhenEditWindowLoaded();

			_data.SweepLines.CollectionChanged += lines_CollectionChanged;
			_data.PropertyChanged += data_PropertyChanged;
			_data.SelectedSweepLine.PropertyChangedRecursive += selectedLine_PropertyChangedRecursive;

			_editor.ActiveDesignSurface = null;
			data_PropertyChanged(null, new PropertyChangedEventArgs(nameof(SweepSurfaceOverlay.SelectedSweepLine)));
		}

		/// <summary>
		/// Handlers on lines that were selected earlier stay attached until onClosed removes them
		/// from every line.
		/// </summary>
		private void data_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				case nameof(SweepSurfaceOverlay.SelectedSweepLine):
	
					if (_data.SelectedSweepLine != null)
					{
						// Removing before adding keeps the handler from being attached twice, for
						// example after onLoaded has already attached it.
						_data.SelectedSweepLine.PropertyChangedRecursive -= selectedLine_PropertyChangedRecursive;
						_data.SelectedSweepLine.PropertyChangedRecursive += selectedLine_PropertyChangedRecursive;
						refreshNextPreviouLineButtons();
						_plotRedrawThrottle.Kick();
						if (sweepLineSelector != null) sweepLineSelector.SelectedPath = _data.SelectedSweepLine;
					}

					break;
				case nameof(SweepSurfaceOverlay.SelectedSurface):
					if (_data.SelectedSurface == null)
					{
						if(!_hasShownNoElevationWarning)
							System.Windows.MessageBox.Show(this, "There don't seem to be any elevation surfaces. We can't apply a design in this state. If you just deleted a surface, you can bring it back by pressing Ctrl+Z.", "Are you sure?");
						_hasShownNoElevationWarning = true;
					}
					else
						_hasShownNoElevationWarning = false;

					_plotRedrawThrottle.Kick();
					break;
			}
		}

		void refreshNextPreviouLineButtons()
		{
			
		}

		private void selectedLine_PropertyChangedRecursive(object sender, string propertyNames)
		{
			_plotRedrawThrottle.Kick();
		}

		private SweepSurfaceEditor _editor
		{
			get
			{
				if (_data is null)
					return null;
				return _data.Editor as SweepSurfaceEditor;
			}
		}

		/// <summary>
		/// Closes through the Cancel handler only after persisting, with IsCancelled already false
		/// so onClosing skips the rollback.
		/// </summary>
		private async void buttonOk_Click(object sender, RoutedEventArgs e)
		{
			await _editor.PersistChangesAsync();
			IsCancelled = false;
			buttonCancel_Click(null, null);
		}

		private void buttonCancel_Click(object sender, RoutedEventArgs e)
		{
			// WPF throws when Close is called on a window that is already closing, so the flag
			// guards this path, which is also used by OK.
			if (!_isClosing)
				Close();
		}

		private bool _isClosing = false;
		/// <summary>
		/// Asks for confirmation only when the window is cancelled and lines exist. Answering No
		/// keeps the window open and clears the flag. Answering Yes deletes the designed surfaces
		/// and restores the original geometry unless the design is new or no state was saved, in
		/// which case it logs a warning. The cut/fill surface is deleted in both cases.
		/// </summary>
		private void onClosing(object sender, CancelEventArgs e)
		{
			_isClosing = true;
			var data = _data;
			if (data is not null)
			{
				if (IsCancelled && data.SweepLines.Count > 0)
				{
					if (MessageBox.Show("Are you sure you want discard all of your changes?", "Careful...", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
					{
						e.Cancel = true;
						_isClosing = false;
						return;
					}

					using var _busy = data.BusyStatus.Start("Rolling back changes");
					_editor.DeleteDesignedSurfaces();
					if (data.originalState != default && _editor.IsNewDesign == false)
					{
						data.ApplyGeometryState(data.originalState);
						_editor.drawGuideLines();
					}
					else
					{
						Telemetry.Warn("Not able to undo", "originalState.Type", data.originalState?.GetType()?.ToString());
					}

					_editor.DeleteCutFillSurface();
				}
			}
		}

		/// <summary>
		/// Unhooks everything subscribed in onLoaded and data_PropertyChanged, and stops
		/// auto-updating once the window is gone.
		/// </summary>
		private void onClosed(object sender, EventArgs args)
		{
			var data = _data;
			if (data is not null)
			{
				data.SweepLines.CollectionChanged -= lines_CollectionChanged;
				data.PropertyChanged -= data_PropertyChanged;
				foreach (var line in data.SweepLines)
				{
					line.PropertyChangedRecursive -= selectedLine_PropertyChangedRecursive;
				}
				data.AutoUpdateChanges = false;
			}
		}

		/// <summary>
		/// Every other line gets the selected line's longitudinal settings and clones of its
		/// profiles, which replace its own.
		/// </summary>
		private void copySelectedElevationSettingsToAll(object sender, RoutedEventArgs e)
		{
			foreach (var line in _data.SweepLines.Except(new[] { _data.SelectedSweepLine }))
			{
				line.LongitudinalDesign.CopySettingsFrom(_data.SelectedSweepLine.LongitudinalDesign, false, false);
				line.Profiles.Clear();
				foreach (var profile in _data.SelectedSweepLine.Profiles.Select(p => p.Clone<SweepProfileWithDrainByNumbers>()))
					line.Profiles.Add(profile);
			}
		}

		/// <summary>
		/// Reversing the vertices swaps the line's ends. Linear slope is reset to NaN, and the
		/// MultiFit locks are swapped so each stays with the same physical end.
		/// </summary>
		private void onReverseLineButtonClick(object sender, RoutedEventArgs e)
		{
			_data.SelectedSweepLine.Points = _data.SelectedSweepLine.Points.Reverse().ToList();
			var design = _data.SelectedSweepLine.LongitudinalDesign;
			switch (design.CreateMethod)
			{
				case DrainCreateMethod.Linear:
					design.LinearSlopePercentage = double.NaN;
					break;
				case DrainCreateMethod.MultiFit:
					double multiFitStartLock = design.MultiFitStartLock;
					LockEnum multFitStartLockType = design.MultiFitStartLockType;
					design.MultiFitStartLock = design.MultiFitEndLock;
					design.MultiFitStartLockType = design.MultiFitEndLockType;
					design.MultiFitEndLock = multiFitStartLock;
					design.MultiFitEndLockType = multFitStartLockType;
					break;
			}
		}

		private void deleteProfileButton_Click(object sender, MouseButtonEventArgs e)
		{
			if (sender is Button button && button.DataContext is SweepProfileWithDrainByNumbers profile)
			{
				e.Handled = true;
				// The click is consumed even when the only remaining profile is kept.
				if (_data.SelectedSweepLine.Profiles.CountIs(1))// can't delete the last one
					return;
				_data.SelectedSweepLine.Profiles.Remove(profile);
				
			}
		}

		private void addProfileClick(object sender, RoutedEventArgs e)
		{
			// The new profile copies the selected one and is placed at the distance
			// GetMidDistanceTryAfter returns for it.
			var newProfile = _data.SelectedSweepLine.SelectedSweepProfile.Clone<SweepProfileWithDrainByNumbers>();
			newProfile.Distance = _data.SelectedSweepLine.GetMidDistanceTryAfter(_data.SelectedSweepLine.SelectedSweepProfile);
			_data.SelectedSweepLine.Profiles.Add(newProfile);
		}

		private void buttonSelectSectionToLeft_Click(object sender, RoutedEventArgs e)
		{
			if (comboBoxSections.SelectedIndex > 0)
			{
				comboBoxSections.SelectedIndex--;
			}
		}

		private void buttonSelectSectionToRight_Click(object sender, RoutedEventArgs e)
		{
			if (comboBoxSections.SelectedIndex < comboBoxSections.Items.Count - 1)
				comboBoxSections.SelectedIndex++;
		}

		private async void buttonApplyDesign_Click(object sender, RoutedEventArgs e)
		{
			await _editor.ApplyDesignAsync();
		}


		#region points stuff
		/// <summary>
		/// The single copy applies the design first, so the copied stats match the current design.
		/// The copy-all path offers to unify interpolation settings when a design raster exists and
		/// the lines differ, regenerating each line's stats if accepted. It then gives every line
		/// the selected format and joins the stats with blank lines.
		/// </summary>
		private async void buttonCopyToClipboard_Click(object sender, RoutedEventArgs e)
		{
			if (sender == buttonCopyToClipboard)
			{
				await _editor.ApplyDesignAsync();

				Clipboard.SetDataObject(_data.SelectedSweepLine.Stats);
			}
			else if (sender == buttonCopyAllToClipboard)
			{
				if (_data.DesignRaster is not null && _data.SweepLines.Any(line => _data.SelectedSweepLine.InterpolatePointsForStats != line.InterpolatePointsForStats || _data.SelectedSweepLine.InterpolationDistanceForStats != line.InterpolationDistanceForStats))
					if (System.Windows.MessageBox.Show("Would you like to copy the max sample distance to all lines?",
						    "The interpolate points settings are different across the lines",
						    MessageBoxButton.YesNo) == MessageBoxResult.Yes)
					{
						foreach (var line in _data.SweepLines)
						{
							line.InterpolatePointsForStats = _data.SelectedSweepLine.InterpolatePointsForStats;
							line.InterpolationDistanceForStats = _data.SelectedSweepLine.InterpolationDistanceForStats;
							SweepSurfaceEditor.PopulatePointStats(line, _data.SelectedSurfaceRaster, _data.DesignRaster, _data.Balance.CompactionRatio);
						}
					}

				foreach (var line in _data.SweepLines)
				{
					line.StatsFormat = _data.SelectedSweepLine.StatsFormat;
				}


				Clipboard.SetDataObject(string.Join("\n\n", _data.SweepLines.Select(l=>l.Stats)));
			}

			Beeper.Beep(800, 200);
		}

		private void regeneratePathStats(object sender, RoutedEventArgs e)
		{
			SweepSurfaceEditor.RegeneratePointStats(_data.DesignRaster,_data.SelectedSurfaceRaster, _data.SelectedSweepLine, _data.Balance.CompactionRatio);
		}

		/// <summary>
		/// Values below the cell width are ignored here while the user is still typing, and the
		/// lost-focus handler corrects them afterwards.
		/// </summary>
		private void sampleDistanceTextBox_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			if (_data.DesignRaster == null || _data.SelectedSweepLine == null || _data.SelectedSurfaceRaster == null)
				return;

			if (_data.SelectedSweepLine.InterpolationDistanceForStats < _data.SelectedSurfaceRaster.CellWidth)
				return;

			if (_data.DesignRaster != null)
				SweepSurfaceEditor.PopulatePointStats(_data.SelectedSweepLine, _data.SelectedSurfaceRaster, _data.DesignRaster, _data.Balance.CompactionRatio);

			SampleDistanceTextBox.Minimum = _data.SelectedSurfaceRaster.CellWidth;
		}

		private void sampleDistanceTextBox_LostFocus(object sender, RoutedEventArgs e)
		{
			//Resets distance box value to cell size if textbox value is less that cell size when user isn't actively typing value in box.
			if (_data.SelectedSweepLine.InterpolationDistanceForStats < _data.SelectedSurfaceRaster.CellWidth)
			{
				MessageBox.Show("The smallest width you can choose is the same as the pixel width, or " + Units.FormatAsChosenLengthUnits(_data.SelectedSurfaceRaster.CellWidth));
				_data.SelectedSweepLine.InterpolationDistanceForStats = _data.SelectedSurfaceRaster.CellWidth;
			}
		}


		#endregion

		/// <summary>
		/// Turns a generated design into a manual one: each vertex takes its XY from the design
		/// points and its height from the drain profile entry at the same index. The result is
		/// simplified at a tolerance of 0.01. At 130 points or more the user may accept further
		/// simplification, which raises the tolerance by 0.05 each pass (0.06, 0.11, …) until 130
		/// or fewer remain.
		/// </summary>
		private void buttonEditManually_Click(object sender, RoutedEventArgs e)
		{
			var line = _data.SelectedSweepLine;
			if (line.LongitudinalDesign.DrainProfile.Any() == false)
			{
				MessageBoxHelper.Show("There seems to be a problem with the design - maybe try fiddling with it then try again. Error: No data in the drain-profile.");
				return;
			}
			// create a copy of the drain profile 3d version so it's not in the complex automatic style
			var points = line.LongitudinalDesign.Points.Select((point, index) => new Point3D(point.X, point.Y, line.LongitudinalDesign.DrainProfile[index].Y)).ToList();

		
			// Captured before the points change so the undo entry pushed at the end restores the
			// earlier geometry.
			var geometryState = _data.GetGeometryState();

			double tolerance = 0.01;
			List<Point3D> pointsSimplified = Shapes2DHelper.LineSimplifier.DouglasPeuckerReduction3D(points, tolerance);
			if (pointsSimplified.CountIsGreaterOrEqualTo(130))
			{
				MessageBoxHelper.Show("This design has many points (a complex design or very long line). Would you like to simplify it?\nChoosing 'No' may overload SOLRORA Design, making it sluggish.", "Simplify Line?", MessageBoxButton.YesNo, result =>
				{
					if (result == MessageBoxResult.Yes)
					{
						while (pointsSimplified.Count > 130)
						{
							tolerance += 0.05;
							pointsSimplified = Shapes2DHelper.LineSimplifier.DouglasPeuckerReduction3D(points.ToList(), tolerance);
						}
					}
				});
			}

			// assign the drain profile to the design path
			line.Points = pointsSimplified;

			// set the design method to manual
			_data.SelectedSweepLine.LongitudinalDesign.CreateMethod = DrainCreateMethod.Manual;

			_editor.PushChangeToUndoStack(geometryState);
		}

		private void drainsPicker_MouseDown(object sender, RoutedEventArgs e)
		{
			bool hasSideBar = sweepLineSelector.Visibility == Visibility.Visible;
			// Widens the minimum width by the sidebar's width while the sidebar is visible.
			MinWidth = 460 + (hasSideBar ? sweepLineSelector.Width : 0);
		}

		/// <summary>
		/// Does nothing when the selected line is already the last one.
		/// </summary>
		private void selectNextLine(object sender, RoutedEventArgs e)
		{
			int currentIndex = _data.SweepLines.IndexOf(_data.SelectedSweepLine);
			if (_data.SweepLines.CountIs(currentIndex + 1) == false)
			{
				_data.SelectedSweepLine = _data.SweepLines[currentIndex + 1];
			}
		}

		private void selectPrevLine(object sender, RoutedEventArgs e)
		{
			int currentIndex = _data.SweepLines.IndexOf(_data.SelectedSweepLine);

			if (currentIndex > 0)
			{
				_data.SelectedSweepLine = _data.SweepLines[currentIndex - 1];
			}
		}
		
		private void buttonAddDrain_Click(object sender, RoutedEventArgs e)
		{
			_data.SelectedSweepLine = _data.AddLine(_data.GetNewLineName());
		}
		
		private void buttonUpdatePathNames_Click(object sender, RoutedEventArgs e)
		{
			// Confirms first, because every path is renamed to the layer's display name followed
			// by a count.
			var r = MessageBoxHelper.ShowResult(_("Do you want to rename all paths?") + Environment.NewLine + _("Names will be changed as layer name with count") + Environment.NewLine + "Expected name: " + _data.DisplayName + " [1,2...]" , _("Alert"), MessageBoxButton.YesNo);
			if(r== MessageBoxResult.Yes)
				_data.updateLineNames();
		}

		private void buttonResetProfile_Click(object sender, RoutedEventArgs e)
		{
			_data.SelectedSweepLine.SelectedSweepProfile.ManuallyUpdatedProfile = false;
		}

		private void resetContoursZoom(object sender, RoutedEventArgs e)
		{
			_data.SelectedSweepLine.SelectedSweepProfile.IsZoomUpdate = true;
		}
		private void buttonEditCrossSection_Click(object sender, RoutedEventArgs e)
		{
			_data.SelectedSweepLine.SelectedSweepProfile.ManuallyUpdatedProfile = true;
			_data.SelectedSweepLine.SelectedSweepProfile.EditSweepProfileNodesDirectly = true;
		}

		private void buttonClosePlotEditing_Click(object sender, RoutedEventArgs e) => _data.SelectedSweepLine.SelectedSweepProfile.EditSweepProfileNodesDirectly = false;

		private async void checkBoxAutoUpdate_Checked(object sender, RoutedEventArgs e)
		{
			if (_data.RequiresUpdate)
			{
				await _editor.ApplyDesignAsync(false);
			}
		}

		/// <summary>
		/// Opens the elevations tab, where the crossings behind the warning can be seen.
		/// </summary>
		private void drainWarnings_MouseDown(object sender, RoutedEventArgs e) => elevationsTab.IsSelected = true;

		private void focusOnWhen_Enabled(object sender, DependencyPropertyChangedEventArgs e) 
		{
			if (sender is System.Windows.UIElement box && box.IsEnabled)
			{
				box.Focus();
			}
		}

		/// <summary>
		/// Edits a clone in the dialog and copies it back only on OK, so Cancel leaves the balance
		/// untouched. The toggle is then reset to show whether any balance option is selected.
		/// </summary>
		private void buttonEditBalance_Click(object sender, RoutedEventArgs e)
		{
			var cutFillVm = _data.Balance.Clone();
			var windowCutFillOptions = new CommonWindows.WindowDirtBalancingOptions
			{
				Owner = this,
				DataContext = cutFillVm,
			};
			windowCutFillOptions.ShowDialog();
			if (windowCutFillOptions.DialogResult == true)
			{
				cutFillVm.CopyTo(_data.Balance);
			}

			if (sender is ToggleButton toggle)
			{
				toggle.IsChecked = _data.Balance.AnythingSelected;
			}
		}

		#endregion

		#region Drag Drop Stuff

		/// <summary>
		/// Linework is accepted as a copy. Dragged sweep lines are marked not handled, so the
		/// library's default handling deals with them.
		/// </summary>
		void IDropTarget.DragOver(IDropInfo dropInfo)
		{
			if (dropInfo.Data is IExportAsLinework ||
			    dropInfo.Data is IEnumerable<object> arr && arr.OfType<IExportAsLinework>().Any())
			{
				dropInfo.Effects = DragDropEffects.Copy;
			}

			if (dropInfo.Data is SweepLine || dropInfo.Data is IEnumerable<object> arr2 && arr2.OfType<SweepLine>().Any())
			{
				dropInfo.NotHandled = true;
			}
		}

		void IDropTarget.Drop(IDropInfo dropInfo)
		{
			// A single item is wrapped in an array; otherwise only the linework inside a dropped
			// collection is imported.
			IEnumerable<IExportAsLinework> linework = (dropInfo.Data as IEnumerable<object>)?.OfType<IExportAsLinework>();

			int result = OnDrop(dropInfo.Data switch
			{
				IExportAsLinework a => new[] { a },
				_ => linework
			});

			dropInfo.NotHandled = result == 0;
		}

		public int OnDrop(IEnumerable<IExportAsLinework> layers)
		{
			if (layers is null || !layers.Any())
				return 0;
			// Taken before importing: a first path with no points is an empty placeholder, and it
			// is removed once anything has been imported.
			bool isNewLayer = sweepLineSelector.Paths?.FirstOrDefault()?.Points.Count() == 0;

			int counted = 0;
			using (_data.BusyStatus?.Start("Calculating"))
			{
				foreach (var layer in layers)
				{
					// Each layer reports how many lines it added, and the total drives the message
					// and the return value.
					counted += _data.ImportLayer(layer);
				}
			}

			if (counted != 0)
			{
				if (isNewLayer)
					sweepLineSelector.Paths.Remove(sweepLineSelector.Paths.First());
				buttonShowDrainsPicker.IsChecked = true;

				MessageBoxHelper.Show("Successfully brought in " + counted + " lines.");
			}

			return counted;
		}

		#endregion

	}

}
