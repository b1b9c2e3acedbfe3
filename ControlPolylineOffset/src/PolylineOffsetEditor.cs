/*
 * Builds offset copies of a source polyline overlay on a background worker and publishes them as
 * one temporary overlay in the project's overlay list. Update reads the distance, direction and
 * count from the bound PolylineOffsetData and runs the offset and simplification off the UI
 * thread. On completion it replaces the overlay from the previous run, which it finds through the
 * stored overlay id. A change to any of the three offset settings calls Update again, and only the
 * latest worker's result is applied. OnClosing marks the editor as closing, so a pending result is
 * discarded and the busy indicator is hidden.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Mapper;
using Mapper.HelperCode;
using GradeDesignProjectVariables;
using CommonLib.HelperCode;

namespace ControlPolylineOffset
{
	public class PolylineOffsetEditor : ControlOverlays.OverlayEditor
	{
		public const string POLYGON_LAYER_NAME = "Polyline Offset Layer (Temporary)";

		/// <summary>
		/// Set by OnClosing and read by the completion handler, which can run after the window
		/// starts closing; when true, that handler drops its result. Update resets it to false.
		/// </summary>
		private volatile bool _isClosing = false;
		/// <summary>
		/// The worker whose result may still be applied. Each completion handler compares its own
		/// worker with this one and gives up if a newer run has replaced it. It is null when no run
		/// is pending.
		/// </summary>
		private BackgroundWorker _worker;

		/// <summary>
		/// Id of the overlay added by the last completed run. Int32.MinValue means none has been
		/// added yet, so nothing is removed before the first insert.
		/// </summary>
		private int _overlayId = Int32.MinValue;

		public PolylineOffsetEditor (MapControl mapper, PolylineOffsetData layer)
			: base(mapper, layer)
		{
		}

		/// <summary>
		/// Passes through to the layer's ResultPolylineOverlay, which Update sets to null at the
		/// start of each run.
		/// </summary>
		public ControlOverlays.Models.PolylineOverlay ResultRasterStore
		{
			get { return ((PolylineOffsetData)this.Layer).ResultPolylineOverlay; }
		}

		#region OverlayEditor Members

		public override MappingCursorType CreateCursor
		{
			get { return MappingCursorType.Default; }
		}

		public override MappingCursorType EditCursor
		{
			get { return MappingCursorType.Default; }
		}

		private PolylineOffsetData _data
		{
			get { return this.Layer as PolylineOffsetData; }
		}

		/// <summary>
		/// Each call starts a new worker; an earlier one is not cancelled, and its completion is
		/// ignored.
		/// </summary>
		public override void Update()
		{
			_isClosing = false;

			// Removes the named drawing layer from the map before the new run starts.
			Clear();

			_data.ResultPolylineOverlay = null;

			{
				BackgroundWorker worker = new BackgroundWorker()
				{
					WorkerReportsProgress = true,
					WorkerSupportsCancellation = true
				};

				// Shared by both handlers: DoWork fills it and RunWorkerCompleted reads it. If
				// DoWork throws before the assignment, it stays null and nothing is inserted.
				List<List<Point>> resultPointCloud = null;

				_data.BusyStatus.ShowBusyIndicator = true;
				_data.BusyStatus.BusyIndicatorProgressValue = 0;
				_data.BusyStatus.BusyIndicatorText = "Creating polyline...";

				// Create polyline.
				worker.DoWork += (object sender, DoWorkEventArgs e) =>
				{
					// Each inner list from GetPolylines is one polyline, and each is offset
					// separately.
					var polylines = _data.SourcePolyline.GetPolylines(out var zValues);
					var offsetPolylines = this.calculateOffsetPolylines(polylines, _data.OffsetDistance, _data.OffsetDirection, _data.OffsetCount);

					resultPointCloud = offsetPolylines;

				}; // DoWork

				// Done creation.
				worker.RunWorkerCompleted += (object sender, RunWorkerCompletedEventArgs e) =>
				{
					// A newer run has started, so this result is outdated.
					if (_worker != worker)
						return;

					_data.BusyStatus.ShowBusyIndicator = false;

					_worker = null;

					if (_isClosing)
						return;

					if (resultPointCloud == null) return;

					// Remove old polyline if it exists.
					if (_overlayId > Int32.MinValue)
					{
						// Looks up the previous result by id and type. It may already be gone, for
						// example after Cancel removed the temporary layers, hence the null check.
						var oldRaster = _data.ProjVars.OverlayLayers.Where(l => l.Id == _overlayId && l is ControlOverlays.Models.PolylineOverlay).FirstOrDefault();

						if (oldRaster != null)
						{
							var oldPolygon = oldRaster as ControlOverlays.Models.PolylineOverlay;

							// Remove old polyline from mapper
							_data.ProjVars.OverlayLayers.Remove(oldPolygon);
						}
					}

					// IsTemporaryLayer lets Cancel remove this overlay, and OK clears the flag so
					// that it stays.
					var resultPolygon = new ControlOverlays.Models.PolylineOverlay() { IsTemporaryLayer = true, IsActive = true, ShowAngles = false, ShowDistances = false, ShowSlopes = false };
					_overlayId = resultPolygon.Id;

					if (resultPolygon != null)
					{
						foreach(var pointList in resultPointCloud)
                        {
							// PolylineIndices records where each polyline starts in the shared
							// Vertices list. For pieces of 3 and 4 points the indices are 0 and 3,
							// and Vertices holds 7 points.
							resultPolygon.PolylineIndices.Add(resultPolygon.Vertices.Count);
							resultPolygon.Vertices.AddRange(pointList);

						}

						// Index 0 puts the result at the front of the project's overlay list.
						_data.ProjVars.OverlayLayers.Insert(0, resultPolygon);
					}

				}; // RunWorkerCompleted

				// Now start the task.
				_worker = worker;
				worker.RunWorkerAsync();
			}
		}

		public override void Clear()
		{
			this.MapControl.DeleteDrawingLayer(PolylineOffsetEditor.POLYGON_LAYER_NAME);
		}

		#endregion OverlayEditor Members

		protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
		{
			base.OnLayerPropertyChanged(sender, args);

			// nameof yields the bare property name, such as "OffsetDistance", so these cases match
			// the raised names. A change to any of the three reruns the whole offset.
			switch (args.PropertyName)
			{
				case nameof(_data.OffsetDistance):
				case nameof(_data.OffsetDirection):
				case nameof(_data.OffsetCount):
				this.Update();
				break;
			}
		}

		public override System.Windows.Window CreateControlWindow()
		{
			WindowPolylineOffset window = new WindowPolylineOffset()
			{
				DataContext = this.Layer,
				Owner = this.ParentWindow,
			};

			return window;
		}

		public void OnClosing()
		{
			_isClosing = true;

			if (_worker != null)
			{
				// CancelAsync only requests cancellation. DoWork never checks it, so the run
				// finishes, and its completion handler discards the result because _isClosing is
				// set.
				_worker.CancelAsync();
			}

			// Hidden here because the completion handler may only run later.
			this.Layer.BusyStatus.ShowBusyIndicator = false;
		}

		// The offset is built as parallel polylines of the input, simplified afterwards.
		private List<List<Point>> calculateOffsetPolylines (List<List<Point>> polylines, double distance, Handedness dir, uint offsetCount = 1)
        {
			var pointsList = new List<List<Point>>(polylines.Count);

			foreach(var points in polylines)
            {
				// Returns one point list per offset step for this polyline; null or empty results
				// are skipped.
				var newPointsList = Shapes2DHelper.PolylineHelpers.OffsetPolylineMultipleTimes(points, distance, dir, offsetCount);

				if (newPointsList != null && newPointsList.Any())
                {
					foreach(var newPoints in newPointsList)
                    {
						if (newPoints == null || !newPoints.Any())
							continue;

						// Douglas-Peucker with a tolerance of 0.01, in the points' own units,
						// drops vertices that lie within that distance of the simplified line,
						// such as near-collinear points left by the offset.
						var reduced = Shapes2DHelper.LineSimplifier.DouglasPeuckerReduction(newPoints, 0.01);
						pointsList.Add(reduced);
                    }
				}
			}

			return pointsList;
		}
	}
}
