/*
 * Lets the user pick the point for a DesignSurfaceStatistics layer by clicking on the map. Each
 * mouse move looks up the top elevation surface under the cursor. If that surface is a design
 * surface, it also finds the enclosing boundary, region and region part. It then decides from the
 * layer's extent setting whether the point is valid. That validity flag sets the cursor shape and
 * controls the next click: only a valid click writes the layer's Location, whose setter
 * recalculates the statistics.
 */
using System.Windows;
using System.ComponentModel;
using System.Linq;

using Mapper;
using Mapper.HelperCode;
using ControlOverlays;
using CommonWindows.HelperCode;
using ControlLayerManagement.Models;
using MapLib;

namespace ControlDesignSurfaceStats
{
	/// <summary>
	/// Handle mouse interactions to choose the location for the design surface statistics.
	/// </summary>
	public class DesignSurfaceStatsEditor : OverlayEditor
	{
		/// <summary>
		/// Results of the latest mouse-move lookup; mouse-down reads only _cursorLocationIsValid,
		/// so a click depends on the move event that preceded it.
		/// </summary>
		private ElevationLayerVariables _cursorLocationDesignSurface;
		private BoundaryLayerVariables _cursorLocationBoundary;
		private RegionLayerVariables _cursorLocationRegion;
		private RegionPolygon _cursorLocationRegionPart;
		private bool _cursorLocationIsValid = false;

		public DesignSurfaceStatsEditor(MapControl mapper, DesignSurfaceStatistics layer) : base(mapper, layer)
		{ }

		public override MappingCursorType CreateCursor => MappingCursorType.PickPoint;
		public override MappingCursorType EditCursor => MappingCursorType.PickPoint;

		protected override void MapControl_MouseMoveEvent(object sender, Mapper.MapControl.OnMouseMoveEventArgs e)
		{
			DesignSurfaceStatistics dsStatsVars = Layer as DesignSurfaceStatistics;

			var pt = e.location_Real;

			// Reset first so that any path not reaching the switch leaves the point invalid, for
			// example when the top surface is an original surface rather than a design surface.
			_cursorLocationIsValid = false;
			var elevationLayers = dsStatsVars.ProjVars.ElevationLayers.Cast<ElevationLayerVariables>();
			_cursorLocationDesignSurface = ElevationLayerVariables.FindTopSurface(pt, elevationLayers, true);
			if (_cursorLocationDesignSurface == null || _cursorLocationDesignSurface.SurfaceType != SurfaceType.DesignSurface)
			{
				_cursorLocationDesignSurface = null;
			}
			else
			{
				var boundaryLayers = dsStatsVars.ProjVars.BoundaryLayers.Cast<BoundaryLayerVariables>();
				_cursorLocationBoundary = BoundaryLayerVariables.FindEnclosingBoundary(pt, boundaryLayers, true);
				var regionLayers = dsStatsVars.ProjVars.RegionLayers.Cast<RegionLayerVariables>();
				_cursorLocationRegion = RegionLayerVariables.FindEnclosingRegion(pt, regionLayers, true, out _cursorLocationRegionPart);
				// Requirements grow with the extent: Boundary needs only a boundary, Region needs
				// a boundary and a region, and RegionPart or any unlisted value needs a boundary,
				// a region and a region part.
				switch (dsStatsVars.SurfaceStatisticsExtent)
				{
					case SurfaceStatisticsExtentType.Boundary:
						_cursorLocationIsValid = _cursorLocationBoundary != null;
						break;
					case SurfaceStatisticsExtentType.Region:
						_cursorLocationIsValid = _cursorLocationBoundary != null && _cursorLocationRegion != null;
						break;
					default:
					case SurfaceStatisticsExtentType.RegionPart:
						{
							var regionPart = _cursorLocationRegionPart;
							_cursorLocationIsValid = _cursorLocationBoundary != null && _cursorLocationRegion != null && regionPart != null;
						}
						break;
				}
			}

			updateCursor(_cursorLocationIsValid);
		}

		private void updateCursor(bool canCalc)
		{
			// NoCross marks a point where statistics cannot be computed, PickPoint one where they
			// can.
			MappingCursorType cursor = MappingCursorType.NoCross;
			if (canCalc)
			{
				cursor = MappingCursorType.PickPoint;
			}
			// Assigning only on change avoids resetting the map cursor on every mouse move.
			if (MapControl.TypeOfCursor != cursor)
			{
				MapControl.TypeOfCursor = cursor;
			}
		}

		protected override void MapControl_MouseDownEvent(object sender, Mapper.MapControl.OnMouseUpOrDownEventArgs e)
		{
			var geoLocation = e.location_Real;
			processMouseDown(geoLocation);
		}

		private void processMouseDown(Point geoLocation)
		{
			DesignSurfaceStatistics statistics = null;
			// When the last move was invalid, statistics stays null and the warning below appears
			// without touching the layer.
			if (_cursorLocationIsValid)
			{ // only set location if current cursor location is valid
				statistics = Layer as DesignSurfaceStatistics;
				statistics.Location = geoLocation;
			}

			// Statistics can also be null after a valid click, because the calculation clears it
			// when it finds no design surface, extent layer or difference layer; clicking the same
			// Location again does not rerun it, since the setter ignores equal values.
			if (statistics == null || statistics.Statistics == null)
			{
				MessageBox.Show("You must click on a valid design surface!", "Ruh-Roh!", MessageBoxButton.OK, MessageBoxImage.Hand);
			}
		}

		public override void Update()
		{ }

		public override void Clear()
		{
			MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes);
		}

		protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
		{
			base.OnLayerPropertyChanged(sender, args);
		}

		public override Window CreateControlWindow()
		{
			// The window binds to the layer itself and reads its Statistics and CompactionRatio
			// through this DataContext.
			var window = new WindowDesignSurfaceStats()
			{
				DataContext = Layer,
				Owner = ParentWindow
			};
			return window;
		}
	}
}
