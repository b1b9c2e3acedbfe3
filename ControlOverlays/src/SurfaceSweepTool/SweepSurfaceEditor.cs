/*
 * Turns map mouse input into vertex insert, add, delete and move commands on the selected sweep
 * line of a sweep-surface overlay, and draws drag handles, a hover insertion marker, profile
 * cross-lines, guide polylines and the sweep paths. Changes to the sweep lines and to layer
 * properties go through a dispatcher throttle into Update. When auto-update is on, no apply is
 * running and no node is being dragged, Update starts ApplyDesignAsync in the background.
 * ApplyDesign carves simplified clones of the lines into a copy of the selected surface raster,
 * and the stats methods turn the per-line results into text summaries and per-point rows. The
 * result is shown as a temporary design elevation layer, plus an optional cut/fill raster;
 * PersistChangesAsync makes it permanent and DeleteDesignedSurfaces removes it.
 */
using CommonLib;
using CommonLib.HelperCode;
using CommonWindows;
using CommonWindows.HelperCode;
using ControlLayerManagement;
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using MapLib;
using MapLib.Design_Tools;
using Mapper;
using Mapper.HelperCode;
using Microsoft.ApplicationInsights.DataContracts;
using Newtonsoft.Json;
using Shapes;
using Shapes2DHelper;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Serialization;

namespace ControlOverlays.SurfaceSweepTool
{
	/// <summary>
	/// Relies on the layer being a SweepSurfaceOverlay; most members dereference _data without a
	/// null check.
	/// </summary>
	public class SweepSurfaceEditor : OverlayEditor
	{
		/// <summary>
		/// Key of the raster layer that shows the cut/fill difference. It is removed before each
		/// redraw of that layer and on Clear and persist.
		/// </summary>
		public const string TEMP_CUTFILL_SURFACE_NAME = "Temporary Cut/Fill Surface";
		private readonly bool _ignoreLayerPropertyChanges;
		/// <summary>
		/// PointName of the hover insertion marker. A mouse-down on a point with this key means
		/// insert, not move.
		/// </summary>
		private const string POTENTIAL_NODE_NAME = "DrainsPNode";
		private const string POTENTIAL_NODE_LAYER_NAME = "DrainsPotentialNode";
		/// <summary>
		/// Drag events whose key starts with this or GEOMETRY_NODE_PREXIF are ignored by all three
		/// drag handlers.
		/// </summary>
		private const string GEOMETRY_POTENTIAL_NODE_NAME = "PNode";
		public static string GEOMETRY_NODE_PREXIF = "GNode";

		/// <summary>
		/// One polyline shape per sweep line, index-aligned with _data.SweepLines. drawDrainPaths
		/// reallocates it when the counts differ.
		/// </summary>
		private ShapePolyLine[] _drainPaths;
		private static readonly Color DRAIN_PATH_COLOR = Colors.Blue;

		/// <summary>
		/// Nearest point on the selected line to the cursor, cached by the last mouse move and used
		/// as the insert location.
		/// </summary>
		private Point _potentialPoint;
		/// <summary>
		/// Segment index paired with _potentialPoint. It is -1 when the cursor was more than 100
		/// map units from the line.
		/// </summary>
		private int _potentialPointIndex;
		/// <summary>
		/// Mouse button captured at mouse-down, so that mouse-up commits a move only for a
		/// left-button drag.
		/// </summary>
		private MouseButtonType _lastDraggablePointMouseDownButton;

		private readonly DispatcherThrottle _throttle;

		/// <summary>
		/// Set on the first insert, so the click-to-segment distance check and its telemetry run
		/// only once per editor instance.
		/// </summary>
		[JsonIgnore]
		[XmlIgnore]
		private bool _hasSentInsertionDiscrepancy;

		/// <summary>
		/// Clones and summaries from the last apply, kept so stats can be rebuilt when only the
		/// cut/fill ratio changes, without rerunning the design.
		/// </summary>
		private List<SweepLine> _applyLinesClone;
		private SweepDesignResult[] _applyResultsSummaries;

		/// <summary>
		/// Drag handles for the selected line, reused between redraws so existing handles are only
		/// repositioned. Set to null on Clear and when edit mode ends.
		/// </summary>
		private List<DraggablePoint> _listOfDragPoints { get; set; }

		/// <summary>
		/// Null if Layer is not a SweepSurfaceOverlay.
		/// </summary>
		private SweepSurfaceOverlay _data => Layer as SweepSurfaceOverlay;

		/// <summary>
		/// Temporary elevation layer from the latest preview. showPreviewLayer replaces it and
		/// DeleteDesignedSurfaces clears it.
		/// </summary>
		public ElevationLayerVariables ActiveDesignSurface;
		public string activeDesignSurfaceNameOrId
		{
			// Null when there is no active surface or it does not implement IdHandler.
			get => (ActiveDesignSurface as ScriptableActions.IdHandler)?.NameOrId;
		}

		/// <summary>
		/// True while no temporary created layer exists and the overlay has not yet been put into
		/// its own OverlayLayers, which PersistChangesAsync does.
		/// </summary>
		[JsonIgnore]
		[XmlIgnore]
		internal bool IsNewDesign => !_data.createdDesignSurfaces.Any(s => s.IsTemporaryLayer) && !_data.OverlayLayers.Contains(_data);

		public SweepSurfaceEditor(MapControl mapper
			, SweepSurfaceOverlay layer
			) : base(mapper, layer)
		{
			// Redraw requests from the handlers below are coalesced here; each Kick schedules one
			// Update instead of redrawing per change.
			_throttle = new DispatcherThrottle(50, s =>
			 {
				 Update();
			 }, true);
			// Any node, batter, profile distance or guideline change in any sweep line, or any
			// collection Count change (lines or points added or removed), schedules a redraw. Node
			// and batter matches use dotted segments, so only paths that pass through those
			// objects count.
			new NotifyPropertyChangedRecursive<ObservableCollection<SweepLineExtended>>(_data.SweepLines).PropertyChangedRecursive += (s, propertyNames) =>
			{
				if (propertyNames.Contains($".{nameof(SweepNode)}.")
				|| propertyNames.EndsWith($"{nameof(SweepProfile.Distance)}")
				|| propertyNames.EndsWith($"{nameof(SweepProfile.Guidelines)}")
				|| propertyNames.Contains($".{nameof(SweepBatter)}.")
				)
				{
					_throttle.Kick();
				}
				else if (propertyNames.EndsWith(".Count"))
				{
					_throttle.Kick();
				}
			};
			// A change in drag state cancels any apply in progress. Update never starts an
			// auto-apply while a node is being dragged.
			PropertyChanged += (object s, PropertyChangedEventArgs e) =>
			{
				if (e.PropertyName == nameof(IsDraggingNode))
				{
					_data.BusyStatus.Cancel();
				}
			};
		}

		/// <summary>
		/// Only the listed properties cause work; every other property name returns after the base
		/// handler.
		/// </summary>
		protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
		{
			if (_ignoreLayerPropertyChanges) { return; }
			base.OnLayerPropertyChanged(sender, args);
			switch (args.PropertyName)
			{
				case nameof(SweepSurfaceOverlay.SelectedSweepLine):
					if (_data.SelectedSweepLine != null)
					{
						// Detaching before attaching keeps a repeated selection of the same line
						// from subscribing twice.
						_data.SelectedSweepLine.PropertyChanged -= sweepLine_PropertyChanged;
						_data.SelectedSweepLine.PropertyChanged += sweepLine_PropertyChanged;
					}
					_throttle.Kick();
					break;
				case nameof(SweepSurfaceOverlay.SelectedSurface):
					// SelectedSurface changes raised while an apply is running do not queue
					// another redraw.
					if (!_data.IsApplyingUpdates)
					{
						_throttle.Kick();
					}
					break;
				case nameof(SweepSurfaceOverlay.CutFillRatio):
					// Volumetric balance reruns the whole design. Otherwise only the stats are
					// rebuilt from the cached clones and summaries of the last apply; the design
					// raster stays unchanged.
					if (_data.Balance.IsVolumetric)
					{
						_throttle.Kick();
					}
					else
					{
						updateAllStats(
							_data.SelectedSurfaceRaster
							, _data.DesignRaster
							, _applyLinesClone
							, _applyResultsSummaries
							, _data.Balance.CompactionRatio
							, _data.Balance.ImportExportCubicMetersEffective
							);
					}
					break;
				case nameof(SweepSurfaceOverlay.Balance):
				case nameof(SweepSurfaceOverlay.SweepLines):
					_throttle.Kick();
					break;
				default:
					return;
			}
		}
		private DraggablePoint _potentialNode_;
		/// <summary>
		/// Created on first use and then reused; mouse moves only move its CenterUtm.
		/// </summary>
		private DraggablePoint _potentialNode
		{
			get
			{
				if (_potentialNode_ == null)
				{
					_potentialNode_ = new DraggablePoint()
					{
						CenterUtm = new Point(0, 0),
						DisplayName = false,
						PointName = POTENTIAL_NODE_NAME,
						PointToolTip = "Click to insert vertex at this location",
						DraggablePointType = DraggablePointTypes.Circle,
						FillColor = Colors.Red,
						PixelWidth = 10.5,
						PixelHeight = 10.5
					};
				}
				return _potentialNode_;
			}
		}
		public override MappingCursorType CreateCursor => MappingCursorType.Default;
		public override MappingCursorType EditCursor => MappingCursorType.Default;
		public bool IsDeleted
		{
			get; private set;
		}

		/// <summary>
		/// Records one undo step from the given earlier state to the overlay's current geometry
		/// state, so callers must capture the old state before changing anything.
		/// </summary>
		internal void PushChangeToUndoStack(GeometryState geometryStateOld)
		{
			Commands.UpdateGeometryParameters.Execute(Tuple.Create(_data as LayerVariables, geometryStateOld, _data.GetGeometryState()), MapControl);
		}

		/// <summary>
		/// A left click on the hover marker inserts a vertex. A right click on a handle deletes
		/// that vertex. Any other press on a handle starts a drag through the base handler.
		/// </summary>
		protected override void MapControl_DraggablePointMouseDown(object sender, KeyValuePair<string, Point> dragData)
		{
			// Edits need a source surface to design against.
			if (_data.SelectedSurfaceRaster == null)
			{
				MessageBoxHelper.Show("Unable to modify the path when there aren't any surfaces active. (other than the one output by this tool)");
				return;
			}
			var key = dragData.Key;
			if (key.StartsWith(GEOMETRY_NODE_PREXIF)
			|| key.StartsWith(GEOMETRY_POTENTIAL_NODE_NAME)
				)
			{
				return;
			}

			_lastDraggablePointMouseDownButton = MouseHelpers.PressedMouseButtons;

			var isInsert = dragData.Key == POTENTIAL_NODE_NAME;
			if (isInsert)
			{
				if (MouseHelpers.IsOnlyLeftPressed)
				{
					//temporary check because inserting in the wrong place is causing issues that would best be fixed my the Command itself
					int index = _data.GetTotalPointIndex(_potentialPointIndex, _data.SelectedSweepLine);
					// One-time check. It measures the distance from the cached hover point to the
					// segment at the computed index, and traces a warning when it exceeds 50
					// (compared squared, 2500). Math.Min pairs the last vertex with itself.
					if (!_hasSentInsertionDiscrepancy)
					{
						_hasSentInsertionDiscrepancy = true;
						try
						{
							var p1 = _data.Vertices[index];
							var p2 = _data.Vertices[Math.Min(_data.VertexCount - 1, index + 1)];
							var nearestDistanceSquared = PolyLineUtils.DistanceOfPointToLineSquared(p1, p2, _potentialPoint);
							if (nearestDistanceSquared > (50 * 50))
							{
								Telemetry.TrackTrace("Inserting a point when click was far away from insert position",
								SeverityLevel.Warning,
								new[]
								{
									"DistanceMeters", $"{Math.Sqrt(nearestDistanceSquared)}",
									"Insert point", $"{_potentialPoint.X}\t{_potentialPoint.Y}",
									"Point1", $"{p1.X}\t{p1.Y}",
									"Point2", $"{p2.X}\t{p2.Y}",
									"Cached index", $"{_potentialPointIndex}",
									"Sweep line count", $"{_data.SweepLines.Count}",
									"Selected sweep line index", $"{_data.SweepLines.IndexOf(_data.SelectedSweepLine)}",
									"Selected sweep line count", $"{_data.SelectedSweepLine.Points.Count()}",
									"Intended Insertion Index", $"{index}",
									"VertexCount", $"{_data.VertexCount}"
								});
							}
						}
						catch (Exception) { }
					}

					// GetTotalPointIndex maps the segment index within the selected line to the
					// overlay's flat vertex list. The new vertex goes between that vertex and the
					// next one.
					var parameters = Tuple.Create(_data as LayerVariables, index, index + 1, _potentialPoint);
					Commands.InsertVertex.Execute(parameters, MapControl);
				}
			}
			else
			{
					if (string.IsNullOrWhiteSpace(dragData.Key)) { throw new ArgumentException("point name can't be null or empty.", nameof(dragData.Key)); }
					// Handle names map back to indices within the selected line. A name outside
					// the current point range is ignored.
					var index = ABCPointNames.NameToIndex(dragData.Key);
					if (index < 0 || index >= _data.SelectedSweepLine.Points.Count()) { return; }
					if (MouseHelpers.PressedMouseButtons == MouseButtonType.Right)
					{
						// A line must keep at least two points, so deleting at two beeps instead.
						if (_data.SelectedSweepLine.Points.Count() <= 2)
						{
							Beeper.Beep(470, 100);
							return;
						}
						var totalPointIndex = _data.GetTotalPointIndex(index, _data.SelectedSweepLine);
						Commands.DeleteVertex.Execute(Tuple.Create(_data as LayerVariables, totalPointIndex), MapControl);
					}
					else
					{
						base.MapControl_DraggablePointMouseDown(sender, dragData);
						// Original position of the dragged point, recorded before the drag changes
						// it.
						DragUndoPoint = _data.SelectedSweepLine.Points.ElementAt(index).ToPoint();
					}
			}
		}

		/// <summary>
		/// Moves the vertex live while dragging, with the final argument true; mouse-up repeats the
		/// move with false.
		/// </summary>
		protected override void MapControl_DraggablePointDraggedEvent(object sender, KeyValuePair<string, Point> dragData)
		{
			var key = dragData.Key;
			if (key.StartsWith(GEOMETRY_NODE_PREXIF)
				|| key.StartsWith(GEOMETRY_POTENTIAL_NODE_NAME)
				)
			{
				return;
			}
			var mousePos = dragData.Value;
			if (string.IsNullOrWhiteSpace(dragData.Key)) { throw new ArgumentException("point name can't be null or empty..", nameof(dragData.Key)); }
			var index = ABCPointNames.NameToIndex(dragData.Key);
			if (index < 0) { return; }
			var totalPointIndex = _data.GetTotalPointIndex(index, _data.SelectedSweepLine);
			MoveVertex(totalPointIndex, mousePos.X, mousePos.Y, true);
		}

		/// <summary>
		/// Commits a drag with the point's current position on the line, which the live drag has
		/// already updated.
		/// </summary>
		protected override void MapControl_DraggablePointMouseUpEvent(object sender, KeyValuePair<string, Point> dragData)
		{
			var key = dragData.Key;
			if (key.StartsWith(GEOMETRY_NODE_PREXIF)
				|| key.StartsWith(GEOMETRY_POTENTIAL_NODE_NAME)
				)
			{
				return;
			}
			if (dragData.Key == POTENTIAL_NODE_NAME)
			{
				return;
			}
			if (_lastDraggablePointMouseDownButton != MouseButtonType.Left) return;
			base.MapControl_DraggablePointMouseUpEvent(sender, dragData);
			if (string.IsNullOrWhiteSpace(dragData.Key)) { throw new ArgumentException("point name can't be null or empty...", nameof(dragData.Key)); }
			var index = ABCPointNames.NameToIndex(dragData.Key);
			if (index < 0) { return; }
			if (index > _data.SelectedSweepLine.Points.Count()) { throw new IndexOutOfRangeException("Unable to drag the point to move. There might have been some issue drawing the points on screen. Try closing the drain designer and opening it again"); }
			var totalPointIndex = _data.GetTotalPointIndex(index, _data.SelectedSweepLine);
			var mousePos = _data.SelectedSweepLine.Points.ElementAt(index);
			MoveVertex(totalPointIndex, mousePos.X, mousePos.Y, false);
		}

		/// <summary>
		/// Shift plus left click inserts at the start of the selected line, but only where the
		/// selected surface gives an elevation; otherwise it beeps. A plain left click appends a
		/// vertex to the selected line.
		/// </summary>
		protected override void MapControl_MouseDownEvent(object sender, MapControl.OnMouseUpOrDownEventArgs e)
		{
			if (EditMode == OverlayEditMode.None) return;
			var c = e.location_Real;
			if (MouseHelpers.IsOnlyLeftPressed)
			{
				if ((Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)) && _data.SelectedSweepLine.Points.Any())
				{
					if (_data.SelectedSurface.GetElevation(c, true).HasValue)
					{
						// Total index of local point 0. Passing it as both indices inserts before
						// the line's first vertex.
						var index = _data.GetTotalPointIndex(0, _data.SelectedSweepLine);
						var parameters = Tuple.Create(_data as LayerVariables, index, index, c);
						Commands.InsertVertex.Execute(parameters, MapControl);
					}
					else
					{
						Beeper.Beep(470, 100);
					}
				}
				else
				{
					var selectedLineIndex = _data.SweepLines.IndexOf(_data.SelectedSweepLine);
					var parameters = Tuple.Create(_data as LayerVariables, c, selectedLineIndex);
					Commands.AddVertex.Execute(parameters, MapControl);
				}
			}
		}

		/// <summary>
		/// Shows the insertion marker at the nearest point on the selected line when the cursor is
		/// within 100 map units, and caches that point and its segment for a later click.
		/// </summary>
		protected override void MapControl_MouseMoveEvent(object sender, MapControl.OnMouseMoveEventArgs e)
		{
			if (_data.SelectedSweepLine == null || EditMode == OverlayEditMode.None)
			{
				return;
			}
			var point = e.location_Real;
			// Refreshes the Shift-dependent cursor on every move, not only on key events.
			updateCursor(null, null);
			var pointOnLine = PolyLineUtils.GetNearestPointAndSegmentOnLine(_data.SelectedSweepLine.Points2D.ToList(), point, out int potentialPointIndex).Item1;
			var distance = (pointOnLine - point).Length;
			// Reset before the distance test, so a far cursor leaves no stale segment index.
			_potentialPointIndex = -1;
			if (distance <= 100)
			{
				_potentialNode.CenterUtm = pointOnLine;
				MapControl.UpdateDraggablePointsLayer(POTENTIAL_NODE_LAYER_NAME, new List<DraggablePoint> { _potentialNode }, true, false, 1);
				_potentialPoint = pointOnLine;
				_potentialPointIndex = potentialPointIndex;
				MapControl.SetLayerOpacity(POTENTIAL_NODE_LAYER_NAME, 1);

				//move the vertexNode layer on top so that the highlight shows
				MapControl.SetLayerZIndex(POTENTIAL_NODE_LAYER_NAME, ZIndex + 1);
			}
			else
			{
				MapControl.SetLayerOpacity(POTENTIAL_NODE_LAYER_NAME, 0);
			}
		}

		protected override void MapControl_OnMouseLeaveEvent(object sender, MouseEventArgs e)
		{
			MapControl.SetLayerOpacity(POTENTIAL_NODE_LAYER_NAME, 0);
		}

		/// <summary>
		/// Replacing the selected line's Points redraws at once, without going through the
		/// throttle.
		/// </summary>
		private void sweepLine_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(SweepLineExtended.Points))
			{
				Update();
			}
		}

		/// <summary>
		/// Any edit mode change removes every drawn layer and the cut/fill raster. It redraws only
		/// when there is no control window or the window is active.
		/// </summary>
		protected override void OnEditModeChange(OverlayEditMode previousEditMode, OverlayEditMode currentEditMode)
		{
			Clear();
			if (ControlWindow == null || ControlWindow is WindowSweepSurface w && w.IsActive)
			{
				Update();
			}
		}
		public override Window CreateControlWindow()
		{
			return new WindowSweepSurface
			{
				DataContext = Layer,
				Owner = ParentWindow
			};
		}
		public void StopEditingDrain()
		{
			EditMode = OverlayEditMode.None;
			Update();
		}
		/// <summary>
		/// Refreshes the thumbnail except for print and thumbview editors. It then either starts a
		/// background apply or marks that an update is required. After that it draws or removes the
		/// edit-mode layers; sweep paths are drawn in both cases.
		/// </summary>
		public override void Update()
		{
			if (IsDeleted) { return; }
			if (!_isPrintEditor && !IsThumbviewEditor)
			{
				_data.UpdateThumbview();
			}

			if (_data.AutoUpdateChanges && !_data.IsApplyingUpdates && !IsDraggingNode)
			{
				// Fire-and-forget; ApplyDesignAndPopulateStatsAndShowPreview catches its own
				// errors.
				_ = ApplyDesignAsync(false);
			}
			else
			{
				_data.RefreshRequiresUpdate();
			}

			if (EditMode != OverlayEditMode.None)
			{
				drawDragpoints();
				drawGuideLines();
				drawSweepProfileLocations();
			}
			else
			{
				MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes);
				MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes2);
				MapControl.DeleteDraggablePointsLayers(POTENTIAL_NODE_LAYER_NAME);

				_listOfDragPoints = null;
			}
			drawDrainPaths();
		}
		/// <summary>
		/// Removes both shape layers, the handle and marker layers and the cut/fill raster, and
		/// drops the cached handles and paths so the next draw rebuilds them.
		/// </summary>
		public override void Clear()
		{
			MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes);
			MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes2);
			MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes);
			MapControl.DeleteDraggablePointsLayers(POTENTIAL_NODE_LAYER_NAME);

			_listOfDragPoints = null;
			_drainPaths = null;
			DeleteCutFillSurface();
		}

		/// <summary>
		/// Draws a yellow cross-line at each profile station, at right angles to the path and
		/// spanning the profile's node offsets.
		/// </summary>
		private void drawSweepProfileLocations()
		{
			if (MapControl.CoordinateConverter == null) return;
			var shapes = new List<IShape>();
			int index = 0;
			// Tick length is 30 screen pixels in map units, truncated to an integer and kept at
			// least 2. For example, 7.8 becomes 7, and the integer length/2 gives 3 on each side.
			int length = (int)MapControl.CoordinateConverter.PixelToReal_Size(new Size(30.0, 0.0)).Width;
			length = length < 2 ? 2 : length;
			foreach (var sweepLine in _data.SweepLines)
			{
				if (sweepLine.Points.CountIsLesserThan(2)) continue;
				var points = sweepLine.Points2D;
				var totalLineLength = points.LengthOfPolyline();
				foreach (var profile in sweepLine.Profiles)
				{
					// Profiles with no nodes, or with a station before the start or beyond the
					// path length, get no tick.
					if (!profile.Nodes.Any() || profile.Distance < 0 || totalLineLength < profile.Distance) continue;
					// Offset of the first node when it is negative, else 0. Together with the last
					// node's positive offset this sets the tick's two ends.
					var plusWidth = profile.Nodes.First().X < 0 ? profile.Nodes.First().X : 0;
					var minusWidth = profile.Nodes.Last().X > 0 ? profile.Nodes.Last().X : 0;
					var p1 = points.PointAtDistanceAlongLine(profile.Distance + length / 2);
					var p2 = PolyLineUtils.PointAtDistanceAlongInfiniteLine(points, profile.Distance - length / 2);
					var mid = ((p2.ToVector() + p1.ToVector()) / 2.0).ToPoint();
					var linePoint = PolyLineUtils.PointAtDistanceAlongInfiniteLine(points, profile.Distance);
					// Rotating both ends 90 degrees about their midpoint turns the along-path
					// segment into a perpendicular one, whose bearing is then used from the
					// station point.
					p1 = p1.RotatePointAroundPoint(mid, 90);
					p2 = p2.RotatePointAroundPoint(mid, 90);
					var bearing = GeoCalcs.Points2Bearing(p1, p2);
					p1 = GeoCalcs.MovePoint(linePoint, bearing, plusWidth);
					p2 = GeoCalcs.MovePoint(linePoint, bearing, minusWidth);

					shapes.Add(new ShapeLine(p1, p2, Colors.Yellow, 2, name: $"profile{profile.Name}", zIndex: index++));
				}
			}
			MapControl.SetInteractiveShapes(MapperLayerNameShapes2, shapes);
			SetZIndex(ZIndex);
		}

		/// <summary>
		/// The guides layer is rebuilt from scratch on every redraw.
		/// </summary>
		internal void drawGuideLines()
		{
			removeGuidesLayerIfSameName();
			var polyline = makeVerticalGuidePolyline();
			trySetGuidesLayer(polyline);
		}
		private PolylineOverlay _guidesLayer { set; get; }

		private string _guidesLayerDisplayName { set; get; }
		/// <summary>
		/// The old guides layer is removed only while its display name still matches the recorded
		/// one; a renamed layer stays. The references are always forgotten.
		/// </summary>
		private void removeGuidesLayerIfSameName()
		{
			if (_guidesLayer != null && _guidesLayer.DisplayName == _guidesLayerDisplayName)
			{
				_data.OverlayLayers.Remove(_guidesLayer);
			}
			_guidesLayer = null;
			_guidesLayerDisplayName = null;
		}
		/// <summary>
		/// Polylines with fewer than two vertices are not added. Accepted ones go to the front of
		/// OverlayLayers and into createdDesignSurfaces, so DeleteDesignedSurfaces removes them
		/// while they are temporary.
		/// </summary>
		private void trySetGuidesLayer(PolylineOverlay polyline)
		{
			if (polyline != null && polyline.VertexCount > 1)
			{
				_guidesLayer = polyline;
				_guidesLayerDisplayName = polyline.DisplayName;
				_data.OverlayLayers.Insert(0, polyline);

				_data.createdDesignSurfaces.Add(polyline);
			}
		}
		/// <summary>
		/// Joins the guideline point lists (the second tuple item) of every sweep line into one
		/// multi-part temporary polyline. Returns null when there are none.
		/// </summary>
		public PolylineOverlay makeVerticalGuidePolyline()
		{
			if (_data.SweepLines == null)
			{
				return null;
			}
			PolylineOverlay guidesLayer = null;
			List<List<Point>> allGuides = new List<List<Point>>();
			foreach (var sweepLineExtended in _data.SweepLines)
			{
				var guidelines = sweepLineExtended.GetGuidelines();
				allGuides.AddAll(guidelines.Select(g => g.Item2));
			}
			if (allGuides.Count == 0)
			{
				return null;
			}
			guidesLayer = new PolylineOverlay(allGuides)
			{
				IsActive = true,
				IsTemporaryLayer = true,
				ShowAngles = false,
				ShowSlopes = false,
				ShowDistances = false,
				UtmZone = _data.UtmZone,
				UtmNs = _data.UtmNs,
				LineColor = Colors.Brown,
				DisplayName = $"{Naming.SweepTool} Guides"
			};
			if (guidesLayer.Vertices.Count == 0)
			{
				guidesLayer = null;
			}
			return guidesLayer;
		}
		/// <summary>
		/// Keeps one handle per point of the selected line, named from its index. Existing handles
		/// are repositioned, missing ones added and surplus ones removed.
		/// </summary>
		private void drawDragpoints()
		{
			var data = _data.SelectedSweepLine;
			bool isDifferentOnlyInPoints = false;
			if (data == null || data.Points == null)
			{
				_listOfDragPoints = new List<DraggablePoint>();
			}
			else
			{
				var points = data.Points2D.ToList();
				if (_listOfDragPoints == null)
				{
					_listOfDragPoints = new List<DraggablePoint>();
				}
				// Read before handles are added or removed. With an unchanged count the layer is
				// updated in place; otherwise it is replaced.
				isDifferentOnlyInPoints = _listOfDragPoints.Count == points.Count;
				for (int i = 0; i < points.Count; i++)
				{
					if (_listOfDragPoints.Count > i)
					{
						_listOfDragPoints[i].CenterUtm = points[i];
					}
					else
					{
						_listOfDragPoints.Add(new DraggablePoint
						{
							DisplayName = true,
							PointName = ABCPointNames.IndexToName(i),
							CenterUtm = points[i],
							PointToolTip = "Click and drag to alter the position of this point. Right-click to remove it.",
							DraggablePointType = DraggablePointTypes.Circle,
							FillColor = Colors.White
						});
					}
				}
				foreach (var draggablePoint in _listOfDragPoints.Skip(points.Count).ToArray())
				{
					_listOfDragPoints.Remove(draggablePoint);
				}
			}

			if (isDifferentOnlyInPoints)
			{
				MapControl.UpdateDraggablePointsLayer(MapperLayerNameNodes, new List<DraggablePoint>(_listOfDragPoints), true, true, 1);
			}
			else
			{
				MapControl.SetDraggablePointsLayer(MapperLayerNameNodes, _listOfDragPoints, true, true, 1);
			}
		}
		/// <summary>
		/// Reuses one shape per sweep line and just replaces its points. New shapes get rising
		/// z-indices starting at 1.
		/// </summary>
		private void drawDrainPaths()
		{
			if (_drainPaths == null || _drainPaths.Length != _data.SweepLines.Count)
			{
				// A change in line count discards the whole layer and all cached shapes.
				MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes);
				_drainPaths = new ShapePolyLine[_data.SweepLines.Count];
			}
			int i = 1;
			for (int index = 0; index < _data.SweepLines.Count; index++)
			{
				var sweepLine = _data.SweepLines[index];
				var drainPath = _drainPaths[index];
				if (drainPath == null)
				{
					drainPath = new ShapePolyLine(new Point[0], DRAIN_PATH_COLOR, 2, zIndex: i++);
					_drainPaths[index] = drainPath;
				}
				drainPath.Points = sweepLine.Points2D.ToArray();
			}
			MapControl.UpdateInteractiveShapes(MapperLayerNameShapes, _drainPaths.ToList());
			SetZIndex(ZIndex);
		}
		/// <summary>
		/// Handles sit two levels above the path and profile shape layers, so they stay clickable.
		/// </summary>
		protected override void SetZIndex(int zIndex)
		{
			MapControl.SetLayerZIndex(MapperLayerNameShapes, zIndex);
			MapControl.SetLayerZIndex(MapperLayerNameShapes2, zIndex);
			MapControl.SetLayerZIndex(MapperLayerNameNodes, zIndex + 2);
		}

		/// <summary>
		/// Cancels any apply in progress first. With the indicator, the busy scope allows
		/// cancelling only for volumetric balance. Without it, the cancel flag is cleared so the
		/// new run is not treated as cancelled.
		/// </summary>
		public async Task ApplyDesignAsync(bool showBusyIndicator = true)
		{
			_data.BusyStatus.Cancel();
			if (showBusyIndicator)
			{
				using (_data.BusyStatus.Start("Processing", applyInstantly: true, isCancellable: _data.Balance.IsVolumetric))
				{
					await Task.Run(() => ApplyDesignAndPopulateStatsAndShowPreview(_data.SweepLines, _data.BusyStatus.ProgressChangedEventHandler, _data.BusyStatus.CancellationToken));
				}
			}
			else
			{
				_data.BusyStatus.IsCancelled = false;
				await Task.Run(() => ApplyDesignAndPopulateStatsAndShowPreview(_data.SweepLines, _data.BusyStatus.ProgressChangedEventHandler, _data.BusyStatus.CancellationToken));
			}
		}

		/// <summary>
		/// Does nothing without a source surface. IsApplyingUpdates is held true for the whole run
		/// and always reset. A cancelled run drops its result; other errors are shown and tracked.
		/// </summary>
		public async Task ApplyDesignAndPopulateStatsAndShowPreview(IEnumerable<SweepLineExtended> lines, ProgressChangedEventHandler progressChanged = null, CancellationToken cancellationToken = default)
		{
			if (_data.SelectedSurfaceRaster == null)
			{
				return;
			}
			try
			{
				_data.IsApplyingUpdates = true;
				(_data.DesignRaster, _applyLinesClone, _applyResultsSummaries) = await Task.Run(() =>
				ApplyDesign(
					lines
					, _data.SelectedSurfaceRaster
					, _data.CutOnly
					, _data.Balance.CompactionRatio
					, _data.Balance.CompactionRatioEffective
					, _data.Balance.ImportExportCubicMetersEffective
					, progressChanged
					, cancellationToken
					)
				);
				// Layer changes must happen on the UI thread; the design itself ran on a pool
				// thread.
				DispatcherHelper.RunOnUI(() => showPreviewLayer(_data.ElevationLayers, _data.SelectedSurface, _data.DesignRaster));

				// Records the geometry that was previewed, for RefreshRequiresUpdate.
				_data.previewedState = _data.GetGeometryStateTyped();
				_data.RefreshRequiresUpdate();
			}
			catch (OperationCanceledException)
			{
				//applying values was cancelled half way, ignore result
			}
			catch (Exception e)
			{
				MessageBoxHelper.Show("An error has occurred during the design. Details:" + Environment.NewLine + e.Message);
				Telemetry.TrackException(e);
			}
			finally
			{
				_data.IsApplyingUpdates = false;
			}
		}
		/// <summary>
		/// Lines with fewer than two points are skipped. Each other line is cloned, its computed
		/// points are simplified with a 0.01 tolerance, and Tag points back to the source line. The
		/// design is carved into a copy, so sourceRaster stays unchanged. With no usable lines, the
		/// copy returns uncarved and the summaries are null.
		/// </summary>
		public static (RasterStoreFast DesignRaster, List<SweepLine> ApplyLinesClone, SweepDesignResult[] ApplyResultsSummaries) ApplyDesign(
			IEnumerable<SweepLineExtended> lines
			, RasterStoreFast sourceRaster
			, bool isCutOnly
			, double statsRatio
			, double? compactionRatio = null
			, double? importExport = null
			, ProgressChangedEventHandler progressChanged = null
			, CancellationToken cancellationToken = default
			)
		{
			var applyLinesClone = new List<SweepLine>();
			foreach (var line in lines)
			{
				if (line.Points.CountIsLesserThan(2)) continue;
				var points = line.ComputedPoints.ToList();
				var cloned = line.Clone();
				cloned.Points = LineSimplifier.DouglasPeuckerReduction3D(points, 0.01);
				cloned.Tag = line;
				applyLinesClone.Add(cloned);
			}
			var designRaster = sourceRaster.Clone();
			SweepDesignResult[] applyResultsSummaries = null;
			if (applyLinesClone.Any())
			{
				foreach (var tempSweepLine in applyLinesClone)
				{
					// Cut-only designs use the Drain priority; all others use Road.
					tempSweepLine.Priority = isCutOnly ? SweepLine.SweepLineType.Drain : SweepLine.SweepLineType.Road;
				}
				applyResultsSummaries = SweepDesign.ApplyWithDetailedStats(designRaster, applyLinesClone, compactionRatio, importExport, progressChanged, cancellationToken);
				// statsRatio feeds only the stats; compactionRatio is the value passed to the
				// design.
				updateAllStats(sourceRaster, designRaster, applyLinesClone, applyResultsSummaries, statsRatio, importExport, cancellationToken);
			}
			return (designRaster, applyLinesClone, applyResultsSummaries);
		}

		/// <summary>
		/// Runs only when the summaries and clones match one to one, are non-empty and both rasters
		/// exist. Each result is written back to its source line through Tag, and cancellation is
		/// checked after each line.
		/// </summary>
		private static void updateAllStats(
			RasterStoreFast SurfaceRaster
			, RasterStoreFast DesignRaster
			, List<SweepLine> applyLinesClone
			, SweepDesignResult[] _applyResultsSummaries
			, double compactionRatio
			, double? importExport
			, CancellationToken cancellationToken = default)
		{
			if (applyLinesClone != null
			&& _applyResultsSummaries?.Length == applyLinesClone?.Count
			&& applyLinesClone?.Count > 0
			&& SurfaceRaster is RasterStoreFast sourceRaster
			&& DesignRaster is RasterStoreFast designRaster
			)
			{
				for (int i = 0; i < _applyResultsSummaries.Length; i++)
				{
					var result = _applyResultsSummaries[i];
					var sweepLine = applyLinesClone[i];
					if (sweepLine.Tag is SweepLineExtended line)
					{
						line.ImportExportValues = sweepLine.ImportExportValues;
						updateStats(line, result, sourceRaster, designRaster, compactionRatio, importExport);
						cancellationToken.ThrowIfCancellationRequested();
					}
				}
			}
		}

		/// <summary>
		/// Builds the line's summary text: name, a blank line, path length in the chosen units,
		/// then earthworks details. Areas are cellArea times pixel counts; for example, cell area
		/// 0.25 with 400 cut pixels gives 100 square metres of cut area.
		/// </summary>
		private static void updateStats(SweepLineExtended line
			, SweepDesignResult result
			, RasterStoreFast sourceRaster
			, RasterStoreFast designRaster
			, double compactionRatio
			, double? importExport)
		{
			var statsBuilder = new System.Text.StringBuilder();
			statsBuilder.AppendLine(line.Name);
			statsBuilder.AppendLine();

			var cellArea = designRaster.CellArea;
			var totalLength = PopulatePointStats(line, sourceRaster, designRaster, compactionRatio);
			statsBuilder.AppendLine($"Path Length: {Units.Meters2ChosenLengthUnits(totalLength):N2} {Units.CurrentLengthUnitAbbreviation()}");
			var earthWorksDetails = ElevationLayerVariables.CompileEarthWorksDetails(
				compactionRatio,
				importExport,
				string.Empty,
				true,
				result.cutVolumeM3,
				cellArea * result.cutPixelCount,
				result.fillVolumeM3,
				cellArea * result.fillPixelCount,
				cellArea * (result.cutPixelCount + result.fillPixelCount),
				null,
				null,
				false,
				null
				);
			statsBuilder.Append(earthWorksDetails);
			line.StatsSansPoints = statsBuilder.ToString();

			RegeneratePointStats(designRaster, sourceRaster, line, compactionRatio);
		}

		public static void RegeneratePointStats(RasterStoreFast DesignRaster, RasterStoreFast SurfaceRaster, SweepLineExtended sweepLine, double compactionRatio)
		{
			if (DesignRaster is RasterStoreFast designRaster
			&& SurfaceRaster is RasterStoreFast sourceRaster
			&& sweepLine is SweepLineExtended line
			)
			{
				PopulatePointStats(line, sourceRaster, designRaster, compactionRatio);
			}
		}

		/// <summary>
		/// Total length passed
		/// </summary>
		/// <returns>total length</returns>
		/// <exception cref="ArgumentNullException"></exception>
		public static double PopulatePointStats(SweepLineExtended line, RasterStoreFast sourceRaster, RasterStoreFast designRaster, double statsCompactionRatio)
		{
			if (line == null) { throw new ArgumentNullException(nameof(line)); }
			if (sourceRaster == null) { throw new ArgumentNullException(nameof(sourceRaster)); }
			if (designRaster == null) { throw new ArgumentNullException(nameof(designRaster)); }
			if (line.ImportExportValues == null || !line.ImportExportValues.Any() || line.Points2D == null || !line.Points2D.Any()) return -1;

			var statsPoints = new List<DrainsPointStatsLine>();
			double cumulativeDistance = 0;
			var verticies = line.Points2D.ToList();

			var segmentsVerticies = verticies;
			// Extra points are added only when enabled and when the spacing is at least one raster
			// cell wide.
			if (line.InterpolatePointsForStats && line.InterpolationDistanceForStats >= designRaster.CellWidth)
			{
				segmentsVerticies = PolyLineUtils.LimitSegmentLength(segmentsVerticies, line.InterpolationDistanceForStats).ToList();
			}
			var totalLength = PolyLineUtils.Length(segmentsVerticies);
			// Path length covered by each import/export sample. For example, length 100 with 4
			// samples gives 25, so a segment from 30 to 40 reads the samples between positions 1.2
			// and 1.6.
			var fullLineEffortts = totalLength / line.ImportExportValues.Count();
			CutFill cumulativCutFill = default;
			double zSource = 0;
			for (var i = 0; i < segmentsVerticies.Count; i++)
			{
				var point = segmentsVerticies[i];

				var plus = cumulativeDistance;
				// Length to the next vertex. The last vertex pairs with itself, so its segment is
				// 0.
				var distance = (point - segmentsVerticies[Math.Min(segmentsVerticies.Count - 1, i + 1)]).Length;
				// Running distance rounded to 0.01. The value returned after the loop is the sum
				// of these rounded steps.
				var minus = (plus + distance).RoundToNearest(0.01);
				var effort = CutFill.Interpolate(line.ImportExportValues, cumulativeDistance / fullLineEffortts, minus / fullLineEffortts);
				cumulativCutFill.Cut += effort.Cut;
				cumulativCutFill.Fill += effort.Fill;
				// Only original vertices get a letter name; interpolated points have -1 here and
				// get an empty name.
				var orgIndex = verticies.IndexOf(point);
				// zSource is carried by ref from point to point.
				var zDesign = line.GetElevationForPoint(sourceRaster, point, ref zSource);
				var stats = new DrainsPointStatsLine
				{
					Distance = cumulativeDistance,
					Name = orgIndex != -1 ? ABCPointNames.IndexToName(orgIndex) : string.Empty,
					LonLatPoint = CoordsConvert.ConvertUtmToLl(point.X, point.Y, sourceRaster.UTMZone, sourceRaster.UTMNS),
					ElevationSource = sourceRaster.GetElevation(point),
					ElevationDesignDesired = zDesign == sourceRaster.NullValue ? (double?)null : zDesign,
					ElevationDesignActual = designRaster.GetElevation(point),
					CutFill = effort,
					CompactionRatio = statsCompactionRatio,
				};
				statsPoints.Add(stats);
				cumulativeDistance = minus;
			}
			line.StatsForPoints = statsPoints;
			return cumulativeDistance;
		}

		#region Design Surface
		/// <summary>
		/// Deletes the previous preview layer only while its display name still carries the
		/// generated suffix, matched by NameOrId. It then adds a new temporary design layer and
		/// records it for cleanup. Unit tests skip the layer command and the cut/fill display.
		/// </summary>
		private void showPreviewLayer(LayerVariablesCollection elevationLayers,ElevationLayerVariables sourceLayer, RasterStoreFast designRaster)
		{
			if (ActiveDesignSurface != null
				&& ActiveDesignSurface.DisplayName == formatOutputName(ActiveDesignSurface.Name))
			{
				var index = elevationLayers.IndexOf(elevationLayers.Where(l => l.NameOrId == ActiveDesignSurface.NameOrId).FirstOrDefault());
				if (index != -1)
				{
					ControlLayerManagement.Commands.LayerDelete.Execute(Tuple.Create(elevationLayers, index), MapControl);
				}
			}

			ActiveDesignSurface = new ElevationLayerVariables(designRaster)
			{
				SurfaceType = SurfaceType.DesignSurface,
				IsTemporaryLayer = true,
			};
			ActiveDesignSurface.DisplayName = formatOutputName(ActiveDesignSurface.Name);
			ActiveDesignSurface.GridLayer.Grid = designRaster.Grid;
			ActiveDesignSurface.IsActive = true;
			_data.createdDesignSurfaces.Add(ActiveDesignSurface);

			if (!IsInUnitTest)
			{
				ControlLayerManagement.Commands.LayerAddDesignElevation.Execute(Tuple.Create(ActiveDesignSurface, ActiveDesignSurface, 0, true, default(SerializableGridLayer)), MapControl);
				showCutFillSurfaceIfRequired(_data.SelectedSurface, ActiveDesignSurface);
			}
		}
		/// <summary>
		/// Adds the suffix once. An empty name gives only the suffix; "Ground" becomes "Ground"
		/// followed by a space and the suffix.
		/// </summary>
		private static string formatOutputName(string name)
		{
			var addition = $"{Naming.SweepTool} Design Surface";
			if (string.IsNullOrEmpty(name))
			{
				return addition;
			}
			if (!name.Contains(addition))
			{
				name += $" {addition}";
			}
			return name;
		}

		/// <summary>
		/// Always clears the old cut/fill raster, then draws design minus source when enabled. Zero
		/// cells are set to the null value, so cells with no change become null cells.
		/// </summary>
		private void showCutFillSurfaceIfRequired(ElevationLayerVariables source, ElevationLayerVariables design)
		{
			MapControl.DeleteRasterLayer(TEMP_CUTFILL_SURFACE_NAME);
			if (!_data.ShowCutFillSurface || IsDeleted)
			{
				return;
			}
			if (design == null) { return; }
			var cutFillLayer = ElevationLayerVariables.CreateDifferenceLayer(new[] { design }, new[] { source }, out _);
			cutFillLayer.GridLayer.Grid = cutFillLayer.GridLayer.Grid.ReplaceValueInPlace(0, cutFillLayer.GridLayer.NullValue);
			var cutFillBitmap = ElevationLayerVariables.CreateDifferenceBitmap(cutFillLayer);
			MapControl.AddRasterData(TEMP_CUTFILL_SURFACE_NAME, cutFillLayer.GridLayer.Envelope, cutFillBitmap);
		}
		/// <summary>
		/// Reapplies with a busy indicator if the design is stale. It then makes every created
		/// surface and every overlay layer permanent, caches the balance settings, and adds the
		/// overlay to the front of its layers once.
		/// </summary>
		public async Task PersistChangesAsync()
		{
			_data.IsActive = true;
			if (_data.RequiresUpdate)
			{
				await ApplyDesignAsync(true);
			}
			foreach (var createdDesignSurface in _data.createdDesignSurfaces)
			{
				createdDesignSurface.IsTemporaryLayer = false;
			}
			foreach (var createdDesignSurface in _data.OverlayLayers)
			{
				createdDesignSurface.IsTemporaryLayer = false;
			}
			CacheUtil.SaveCachableValues(_data.Balance);
			if (!_data.OverlayLayers.Contains(_data))
			{
				_data.OverlayLayers.Insert(0, _data);
			}
			DeleteCutFillSurface();
		}

		#endregion

		public void DeleteCutFillSurface()
		{
			MapControl.DeleteRasterLayer(TEMP_CUTFILL_SURFACE_NAME);
		}

		/// <summary>
		/// Removes only the created layers that are still temporary, from both collections, then
		/// forgets them all. IsDeleted becomes true when the overlay was never persisted, which
		/// stops later Updates.
		/// </summary>
		public void DeleteDesignedSurfaces()
		{
			Clear();
			ControlLayerManagement.Commands.LayersDelete.Execute(Tuple.Create(_data.ElevationLayers, _data.createdDesignSurfaces.Where(s => s.IsTemporaryLayer).ToList()), MapControl);
			ControlLayerManagement.Commands.LayersDelete.Execute(Tuple.Create(_data.OverlayLayers, _data.createdDesignSurfaces.Where(s => s.IsTemporaryLayer).ToList()), MapControl);
			_data.createdDesignSurfaces.Clear();
			ActiveDesignSurface = null;
			MapControl.TypeOfCursor = MappingCursorType.Default;
			IsDeleted = !_data.OverlayLayers.Contains(_data);
		}

		/// <summary>
		/// The _active guard keeps the key handlers from being attached twice.
		/// </summary>
		protected override void Activate()
		{
			if (_active)
				return;
			MapControl.KeyDown += updateCursor;
			MapControl.KeyUp += updateCursor;
			base.Activate();
		}

		protected override void Deactivate()
		{
			if (!_active)
				return;
			MapControl.KeyDown -= updateCursor;
			MapControl.KeyUp -= updateCursor;
			MapControl.TypeOfCursor = MappingCursorType.Default;
			base.Deactivate();
		}

		/// <summary>
		/// Shift shows the magnifier cursor, matching Shift+click inserting at the line start;
		/// otherwise a cross. The cursor is set only when it differs.
		/// </summary>
		private void updateCursor(object sender, KeyEventArgs e)
		{
			var cursorType = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift) ? MappingCursorType.Magnifier : MappingCursorType.Cross;
			if (MapControl.TypeOfCursor != cursorType)
			{
				MapControl.TypeOfCursor = cursorType;
			}
		}
		/// <summary>
		/// Sets the deleted flag before clearing, so the Update guard and the cut/fill check see
		/// it.
		/// </summary>
		public override void OnDeleted()
		{
			IsDeleted = true;
			Clear();
		}
	}
}
