using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using ControlOverlays;
using Mapper;
using Mapper.HelperCode;
using MapLib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

namespace ControlLandscapeChange
{
	/// <summary>
	/// Computes each cell's height minus the mean height of non-null cells within the radius, on a
	/// background task, and shows it as a temporary raster layer.
	/// </summary>
	public class LandscapeChangeEditor : OverlayEditor
	{

		public const string LANDSCAPECHANGE_LAYER_NAME = "Landscape Change Layer (Temporary)";
		private RasterStore _sourceRasterStore = null;
		private volatile bool _isClosing = false;
		private CancellationTokenSource _cancellationToken = new CancellationTokenSource();

		public LandscapeChangeEditor(MapControl mapper, LandscapeChangeData layer) : base(mapper, layer) { }
		public RasterStore ResultRasterStore => ((LandscapeChangeData)Layer).ResultRasterStore;

		#region Cursors

		public override MappingCursorType CreateCursor => default(MappingCursorType);

		public override MappingCursorType EditCursor => default(MappingCursorType);

		#endregion

		#region Methods

		public override void Update()
		{
			// Clears the closing flag so a reopened window can compute again.
			_isClosing = false;

			// Get the grid of active real surface types only
			var data = Layer as LandscapeChangeData;
			// Clearing the old result first keeps the save-on-close path from storing a result
			// that no longer matches the settings.
			data.ResultRasterStore = null;
			data.ResultBitmap = null;

			Task.Run(() =>
			{

				// The combined source grid is cached across updates; only Update(true) discards it
				// so surface edits are picked up.
				if (_sourceRasterStore == null)
				{
					var includedSurfaces = data.GetActiveRealSurfaces();
					// Several surfaces are merged into one grid first; a single surface is used
					// directly.
					if (includedSurfaces.Count > 1)
					{
						var combinedSurface = ElevationLayerVariables.CombineSurfaces(includedSurfaces);
						_sourceRasterStore = combinedSurface.GridLayer.ToRasterStore("Serialized Grid");
					}
					else if (includedSurfaces.Count == 1)
					{
						_sourceRasterStore = includedSurfaces[0].GridLayer.ToRasterStore("Serialized Grid");
					}
				}

				if (_sourceRasterStore != null)
				{
					computeLandscapeChange(_sourceRasterStore);
				}
			});
		}

		public void Update(bool surfacesChanged)
		{
			if (surfacesChanged) // if the surfaces changed, rebuild the source grid on the next update
				_sourceRasterStore = null;
			Update();
		}

		public override void Clear()
		{
			MapControl.DeleteRasterLayer(LANDSCAPECHANGE_LAYER_NAME);
		}
		#endregion

		protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
		{
			var layer = Layer as LandscapeChangeData;
			base.OnLayerPropertyChanged(sender, args);
			switch (args.PropertyName)
			{
				case nameof(LandscapeChangeData.Opacity):
					// Opacity is kept as 0 to 100 and the map expects 0 to 1, e.g. 40 becomes 0.4.
					MapControl.SetLayerOpacity(LANDSCAPECHANGE_LAYER_NAME, layer.Opacity / 100);
					break;
				case nameof(LandscapeChangeData.LscRadius):
				case nameof(LandscapeChangeData.PerformExhaustiveAverage):
				case nameof(LandscapeChangeData.CalculateAbovePlaneAsPositive):
					// These settings change every output value, so a full recompute is started.
					Update();
					break;
			}
		}

		public override Window CreateControlWindow() => new WindowLandscapeChange() { DataContext = Layer, Owner = ParentWindow };

		private RasterStore _queuedRasterStore { get; set; } = null;
		private void computeLandscapeChange(RasterStore rasterStoreSurface)
		{
			if (rasterStoreSurface == null) { throw new ArgumentNullException(nameof(rasterStoreSurface)); }
			// Cancels any run still in progress so only the newest settings produce a result.
			_cancellationToken?.TryCancel();
			_cancellationToken = new CancellationTokenSource();

			var data = Layer as LandscapeChangeData;
			var grid = rasterStoreSurface.GetGrid();
			var numCols = rasterStoreSurface.ColumnCount;
			var numRows = rasterStoreSurface.RowCount;
			var nullVal = rasterStoreSurface.NullValue;

			var resultCellsize = rasterStoreSurface.CellWidth;

			var radiusMeters = data.LscRadius;
			var performExhaustiveAverage = data.PerformExhaustiveAverage;
			var calculateAbovePlaneAsPositive = data.CalculateAbovePlaneAsPositive;

			var progress = 0;
			var updated = DateTime.MinValue;
			var progressChanged = new ProgressChangedEventHandler((s, args) =>
			{
				if (args.ProgressPercentage >= 100)
				{
                    data.Activity = string.Empty;
                    progress = 100;
                    return;
				}

				// Ignores reports that do not move progress forward, so the status text never
				// steps backwards.
				if (args.ProgressPercentage <= progress ||
					updated - DateTime.UtcNow > TimeSpan.FromSeconds(1) && Math.Abs(progress - args.ProgressPercentage) < 5)
					return;

				updated = DateTime.UtcNow;
				progress = args.ProgressPercentage;

                data.Activity = $"Working {args.ProgressPercentage}%";
            });

			var options = new ParallelOptions() { CancellationToken = _cancellationToken.Token };
			try
			{
				var outputGrid = LandscapeChangeGrid.Calculate(grid, numCols, numRows, nullVal, resultCellsize, radiusMeters,
					performExhaustiveAverage, calculateAbovePlaneAsPositive, progressChanged, options);

				// If another source grid was queued during this run, it is computed instead of
				// publishing this result.
				if (_queuedRasterStore == null)
				{
					var res = new RasterStoreFast
					{
						RasterName = "Landscape change",
						UTMNS = rasterStoreSurface.UTMNS,
						UTMZone = rasterStoreSurface.UTMZone,
						ContinuousColorTable = ColorTablesLib.SelectedContinuousColorTable(),
						Envelope = rasterStoreSurface.Envelope,
						NullValue = nullVal,
						Grid = outputGrid,
					};
					data.ResultRasterStore = res;
					data.ResultBitmap = res.CreateBitmapUsingContinuousColors();
					// Map layers must be changed on the UI thread.
					Application.Current.Dispatcher.Invoke(new Action(delegate
					{
						MapControl.AddRasterData(LANDSCAPECHANGE_LAYER_NAME,
							data.ResultRasterStore.Envelope, data.ResultBitmap);
						MapControl.SetLayerOpacity(LANDSCAPECHANGE_LAYER_NAME, data.Opacity / 100);

					}));
				}
				else
				{
					var next = _queuedRasterStore;
					_queuedRasterStore = null;
					computeLandscapeChange(next);
				}
			}
			catch (OperationCanceledException) { }
			finally
			{
				// Always reports 100 so the activity text is cleared after success or
				// cancellation.
				progressChanged.Report(100);
			}
		}

		public void OnClosing()
		{
			// Cancels the running computation so it stops at its next cancellation check.
			_isClosing = true;
			_cancellationToken?.TryCancel();
			Layer.BusyStatus.ShowBusyIndicator = false;
		}
	}
}
