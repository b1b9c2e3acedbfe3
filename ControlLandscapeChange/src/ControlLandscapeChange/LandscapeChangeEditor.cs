/*
 * Computes, on a background task, how far each raster cell lies above or below the mean of the
 * cells within a set radius around it, and shows the result as a temporary map layer. Update
 * builds the source raster once from the active real surfaces and hands it to
 * computeLandscapeChange. Changes to the radius, sampling or sign setting re-run it, while an
 * Opacity change only restyles the shown layer. Each run replaces a shared cancellation source
 * under a lock, so starting a new run or closing the window stops the older one, and only a run
 * that was not cancelled publishes its grid and bitmap on the UI thread.
 */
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
	public class LandscapeChangeEditor : OverlayEditor
	{

		/// <summary>
		/// All of Clear, the opacity change and publishing address the temporary raster layer by
		/// this name.
		/// </summary>
		public const string LANDSCAPECHANGE_LAYER_NAME = "Landscape Change Layer (Temporary)";
		/// <summary>
		/// The source raster is cached and reused across runs until Update(true) resets it.
		/// </summary>
		private RasterStore _sourceRasterStore = null;
		private volatile bool _isClosing = false;
		private CancellationTokenSource _cancellationToken = new CancellationTokenSource();
		/// <summary>
		/// Guards the swap of _cancellationToken, since runs start on thread-pool tasks and may
		/// overlap.
		/// </summary>
		private readonly object _cancellationLock = new object();

		public LandscapeChangeEditor(MapControl mapper, LandscapeChangeData layer) : base(mapper, layer) { }
		public RasterStore ResultRasterStore => ((LandscapeChangeData)Layer).ResultRasterStore;

		#region Cursors

		public override MappingCursorType CreateCursor => default(MappingCursorType);

		public override MappingCursorType EditCursor => default(MappingCursorType);

		#endregion

		#region Methods

		public override void Update()
		{
			_isClosing = false;

			// Get the grid of active real surface types only
			var data = Layer as LandscapeChangeData;
			// Clearing the old result first means the window finds no output until this run
			// publishes, so closing mid-run adds no layer.
			data.ResultRasterStore = null;
			data.ResultBitmap = null;

			Task.Run(() =>
			{

				// With several active surfaces they are merged into one grid; with none the source
				// stays null and no computation runs.
				if (_sourceRasterStore == null)
				{
					var includedSurfaces = data.GetActiveRealSurfaces();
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
					// Only the displayed layer is restyled; Opacity is divided by 100 before being
					// passed on.
					MapControl.SetLayerOpacity(LANDSCAPECHANGE_LAYER_NAME, layer.Opacity / 100);
					break;
				case nameof(LandscapeChangeData.LscRadius):
				case nameof(LandscapeChangeData.PerformExhaustiveAverage):
				case nameof(LandscapeChangeData.CalculateAbovePlaneAsPositive):
					// These settings change the result, so a full recompute runs, reusing the
					// cached source raster.
					Update();
					break;
			}
		}

		public override Window CreateControlWindow() => new WindowLandscapeChange() { DataContext = Layer, Owner = ParentWindow };

		private RasterStore _queuedRasterStore { get; set; } = null;
		private void computeLandscapeChange(RasterStore rasterStoreSurface)
		{
			if (rasterStoreSurface == null) { throw new ArgumentNullException(nameof(rasterStoreSurface)); }
			CancellationTokenSource cts;
			// Cancelling the previous run and installing this run's source happen in one locked
			// step, so two overlapping calls cannot both keep a live token.
			lock (_cancellationLock)
			{
				_cancellationToken?.TryCancel();
				cts = new CancellationTokenSource();
				_cancellationToken = cts;
			}

			var data = Layer as LandscapeChangeData;
			var grid = rasterStoreSurface.GetGrid();
			var numCols = rasterStoreSurface.ColumnCount;
			var numRows = rasterStoreSurface.RowCount;
			var nullVal = rasterStoreSurface.NullValue;

			var outputGrid = GridHelpers.InitializeGridWithValue(numCols, numRows, nullVal);
			var resultCellsize = rasterStoreSurface.CellWidth;

			// Settings are read once so a run uses one consistent set; a later change triggers its
			// own run.
			var radiusMeters = data.LscRadius;
			var performExhaustiveAverage = data.PerformExhaustiveAverage;
			var calculateAbovePlaneAsPositive = data.CalculateAbovePlaneAsPositive;

			var progress = 0;
			var updated = DateTime.MinValue;
			// Activity is updated only when the percentage rises above the last shown value; 100
			// or more clears the text, which the finally block uses to reset it when a run ends or
			// is cancelled.
			var progressChanged = new ProgressChangedEventHandler((s, args) =>
			{
				if (args.ProgressPercentage >= 100)
				{
                    data.Activity = string.Empty;
                    progress = 100;
                    return;
				}

				if (args.ProgressPercentage <= progress ||
					updated - DateTime.UtcNow > TimeSpan.FromSeconds(1) && Math.Abs(progress - args.ProgressPercentage) < 5)
					return;

				updated = DateTime.UtcNow;
				progress = args.ProgressPercentage;

                data.Activity = $"Working {args.ProgressPercentage}%";
            });

			//create the list of offsets to average for the decimated version
			List<Tuple<int, int>> pointsToAverage = null;
			// Sampled mode precomputes one list of offsets shared by all cells; exhaustive mode
			// leaves it null and scans the full disk for each cell.
			if (performExhaustiveAverage == false)
			{
				pointsToAverage = createListOfPointsToAverageOffsets(radiusMeters, rasterStoreSurface.CellWidth);
			}

			var rowsCalculated = 0;

			//compute "rounding" square boundaries in pixels to bound the averaging search box for each point
			double radiusSquaredPixels = Math.Pow(radiusMeters / resultCellsize, 2);
			// This is the negative bound: with radius 250 and cell width 10 the radius is 25
			// cells, the search box runs from -25 to 25, and an offset counts when dx²+dy² < 625,
			// so (25,0) is left out and (0,0), the cell itself, is included.
			var radiusCeilPixels = -1 * Convert.ToInt32(Math.Ceiling(radiusMeters / resultCellsize));
			var radiusCeilPixelsNeg = -1 * radiusCeilPixels;

			// Loop through every raster cell to compute the average of the circular area around the cell
			// null cells stay null
			var options = new ParallelOptions() { CancellationToken = cts.Token };
			try
			{
				if (pointsToAverage == null)
				{

					// The outer index is the column, so progress counts finished columns: with 400
					// columns, 100*3/400 is 0 in integer division.
					for (var col = 0; col < numCols; col++)
					{
						options.CancellationToken.ThrowIfCancellationRequested();
						var averageTmp = 0d;
						var averageCount = 0;
						for (var row = 0; row < numRows; row++)
						{
							options.CancellationToken.ThrowIfCancellationRequested();
							// Null source cells stay null; null or out-of-grid neighbours are
							// skipped, so edge and gap cells average over fewer values.
							if (grid[col, row] == nullVal)
							{
								outputGrid[col, row] = nullVal;
								continue;
							}

							averageTmp = 0d;
							averageCount = 0;
							//the normal version that averages.. so search.
							for (var currOffsetX = radiusCeilPixels; currOffsetX <= radiusCeilPixelsNeg; currOffsetX++)
							{
								for (var currOffsetY = radiusCeilPixels; currOffsetY <= radiusCeilPixelsNeg; currOffsetY++)
								{
									options.CancellationToken.ThrowIfCancellationRequested();
									if (((currOffsetX * currOffsetX) + (currOffsetY * currOffsetY)) < radiusSquaredPixels)
									{
										var neighborColTmp = col + currOffsetX;
										var neighborRowTmp = row + currOffsetY;

										if (neighborColTmp >= 0 && neighborRowTmp >= 0 &&
											neighborColTmp < numCols && neighborRowTmp < numRows)
										{
											var gridValue = grid[neighborColTmp, neighborRowTmp];

											if (gridValue != nullVal)
											{
												averageTmp += gridValue;
												averageCount++;
											}
										}
									}
								}
							}
							//time to set our calc'd value
							if (calculateAbovePlaneAsPositive == true)
							{
								// With the flag set, a cell above its surrounding mean gets a
								// positive value; otherwise the sign is flipped, e.g. cell 105 and
								// mean 100 give 5 or -5.
								outputGrid[col, row] = grid[col, row] - averageTmp / averageCount;
							}
							else
							{
								outputGrid[col, row] = averageTmp / averageCount - grid[col, row];
							}
						}
						rowsCalculated++;
						progressChanged.Report(Convert.ToInt32(100 * rowsCalculated / numCols));
					}
				}
				else//otherwise we have pre-made a list of indicies to check.. so do those
				{
					var neighborColTmp = 0;
					var neighborRowTmp = 0;
					for (var col = 0; col < numCols; col++)
					{
						var averageTmp = 0d;
						var averageCount = 0;
						for (var row = 0; row < numRows; row++)
						{
							options.CancellationToken.ThrowIfCancellationRequested();
							if (grid[col, row] == nullVal)
							{
								outputGrid[col, row] = nullVal;
								continue;
							}

							averageTmp = 0d;
							averageCount = 0;
							//decimated version
							foreach (var offsetTmp in pointsToAverage)
							{
								options.CancellationToken.ThrowIfCancellationRequested();
								neighborColTmp = col + offsetTmp.Item1;
								neighborRowTmp = row + offsetTmp.Item2;

								if (neighborColTmp >= 0 && neighborRowTmp >= 0 &&
									neighborColTmp < numCols && neighborRowTmp < numRows &&
									grid[neighborColTmp, neighborRowTmp] != nullVal)
								{
									averageTmp += grid[neighborColTmp, neighborRowTmp];
									averageCount++;
								}
							}
							//time to set our calc'd value
							if (calculateAbovePlaneAsPositive == true)
							{
								outputGrid[col, row] = grid[col, row] - averageTmp / averageCount;
							}
							else
							{
								outputGrid[col, row] = averageTmp / averageCount - grid[col, row];
							}
						}
						rowsCalculated++;
						progressChanged.Report(Convert.ToInt32(100 * rowsCalculated / numCols));
					}
				}

				// If another store was queued during this run, it is computed in place of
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
					// The bitmap is built on this background thread; only assigning the result and
					// adding the map layer run on the UI dispatcher.
					var bitmap = res.CreateBitmapUsingContinuousColors();
					Application.Current.Dispatcher.Invoke(new Action(delegate
					{
						// A run cancelled while waiting for the dispatcher, by a newer run or by
						// closing, must not overwrite newer output.
						if (cts.IsCancellationRequested) return;
						data.ResultRasterStore = res;
						data.ResultBitmap = bitmap;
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
				// Runs on completion, cancellation and errors alike, clearing Activity through the
				// handler's 100% branch.
				progressChanged.Report(100);
			}
		}

		/// <summary>
		/// Offsets within the disk are taken every decimationFactor columns and rows, where the
		/// factor is the radius in cells divided by 20, rounded by Convert.ToInt32 to the nearest
		/// even on ties, with a minimum of 1; a radius of up to 29 cells gives 1, which is the full
		/// disk, as in exhaustive mode.
		/// </summary>
		private List<Tuple<int, int>> createListOfPointsToAverageOffsets(double radius, double pixelSize)
		{
			var output = new List<Tuple<int, int>>();
			var radiusSquaredPixels = Math.Pow(radius / pixelSize, 2);
			var radiusCeilPixels = -1 * Convert.ToInt32(Math.Ceiling(radius / pixelSize));
			var radiusCeilPixelsNeg = -1 * radiusCeilPixels;
			//we begin our new and faster computation (hopefully)
			var decimationFactor = Math.Max(1, Convert.ToInt32(radiusCeilPixelsNeg / 20.0));
			//skip decimationFactor pixels along x
			for (var currOffsetX = radiusCeilPixels; currOffsetX <= radiusCeilPixelsNeg; currOffsetX += decimationFactor)
			{
				//then jump decimation factor so it cycles around though all x's
				var startY = radiusCeilPixels + currOffsetX / decimationFactor % decimationFactor;
				// The start row shifts by (x / factor) % factor, using C# truncating division and
				// a remainder that keeps the dividend's sign: for a radius of 125 cells and factor
				// 6, x = -125 gives -20 % 6 = -2 and a start of -127; rows outside the disk are
				// dropped by the distance test.
				for (var currOffsetY = startY; currOffsetY <= radiusCeilPixelsNeg; currOffsetY += decimationFactor)
				{
					if (((currOffsetX * currOffsetX) + (currOffsetY * currOffsetY)) < radiusSquaredPixels)
					{
						output.Add(new Tuple<int, int>(currOffsetX, currOffsetY));
					}
				}
			}

			return output;
		}

		public void OnClosing()
		{
			// Cancelling here makes the running computation stop at its next check and not
			// publish; the busy indicator is turned off directly.
			_isClosing = true;
			_cancellationToken?.TryCancel();
			Layer.BusyStatus.ShowBusyIndicator = false;
		}
	}
}
