/*
 * Computes an accumulated flow raster from the active real elevation surfaces and shows it as a
 * temporary raster layer on the map. Update builds or reuses a cached source raster and starts a
 * cancellable background worker whose finished result is stored on the layer data. Every display
 * goes through TrimRaster on a clone, so the stored result stays untrimmed and threshold changes
 * only retrim and redraw. When the window closes, OutputSurfaceLayer and OutputFlowPaths turn the
 * trimmed result into a design elevation layer and a polyline overlay of traced flow paths, and
 * OnClosing stops any pending worker.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using CommonLib;
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using ControlLayerManagement.Commands;
using ControlLayerManagement.Models;
using ControlOverlays;
using ControlOverlays.Models;
using GradeDesignProjectVariables;
using Mapper;
using Mapper.HelperCode;
using MapLib;
using SurfaceLib.HelperCode;
using Point = System.Windows.Point;

namespace ControlAccumulatedFlow
{
	public class AccumulatedFlowEditor : OverlayEditor
	{
		#region Members

		public const string LAYER_NAME = "AccumulatedFlow Layer (Temporary)";

		/// <summary>
		/// Volatile because OnClosing sets it on the UI thread while a worker's completion handler
		/// reads it; Update and UpdateArea reset it.
		/// </summary>
		private volatile bool _isClosing;

		/// <summary>
		/// The most recently started worker; a newer run cancels it, and its completion handler
		/// clears this field only if it still points to itself.
		/// </summary>
		private BackgroundWorker _worker;

		/// <summary>
		/// Cached across Update calls and rebuilt only after Update(true) clears it, so
		/// recomputation reuses the same combined surface.
		/// </summary>
		public RasterStoreFast SourceRasterStore { get; private set; }
		#endregion

		#region Constructors

        public AccumulatedFlowEditor(MapControl mapper, AccumulatedFlowData layer) : base(mapper, layer)
        {
        }

        #endregion

        #region Properties

        private AccumulatedFlowData _data => Layer as AccumulatedFlowData;

        public override MappingCursorType CreateCursor => MappingCursorType.Default;

        public override MappingCursorType EditCursor => MappingCursorType.Default;

        #endregion

        #region Methods

        public override void Update()
        {
	        // Clearing the old layer and both results before recomputing ensures that a stale
	        // raster or bitmap is never shown while the new result is being calculated.
	        _isClosing = false;

	        Clear();

			_data.ResultRasterStore = null;
	        _data.ResultBitmap = null;
            if (SourceRasterStore == null)
            {
				//only use active real surfaces
	            List<ElevationLayerVariables> actives = _data.GetActiveRealSurfaces();
	            
				// Several active surfaces are merged into one grid; with none, SourceRasterStore
				// stays null and nothing is computed or shown.
				if (actives.Count > 1)
				{
					//combine the surfaces
					ElevationLayerVariables le = ElevationLayerVariables.CombineSurfaces(actives);
					SourceRasterStore = le.GridLayer.ToRasterStore("Serialized Grid");
				}
				else if (actives.Count == 1)
	            {
		            SourceRasterStore = actives[0].GridLayer.ToRasterStore("Serialized Grid");
	            }
            }
			if (SourceRasterStore != null) createAccumulatedFlow(SourceRasterStore);
		}

        public void UpdateArea()
        {
	        _isClosing = false;
	        // Redraws from the untrimmed cached result, so a threshold change costs only a retrim,
	        // not a new flow calculation.
	        if (_data.ResultRasterStore != null) displayResultRasterStore(MapControl, _data, _data.ResultRasterStore);
        }

        public void Update(bool surfacesChanged)
		{
			if (surfacesChanged) SourceRasterStore = null;
			Update();
		}

		public override void Clear()
		{
			MapControl.DeleteRasterLayer(LAYER_NAME);
		}

		protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
		{
			base.OnLayerPropertyChanged(sender, args);

			switch (args.PropertyName)
			{
				case "MinAccumulatedFlowPercentArea":
					// The editor recomputes nothing here: it retrims the cached result at the new
					// percentage and redraws it.
					UpdateArea();
					break;
				case "Opacity":
					// Opacity is stored as a percentage, so 75 becomes 0.75 on the map layer.
					MapControl.SetLayerOpacity(LAYER_NAME, _data.Opacity / 100.0);
					break;
			}
		}

		public override Window CreateControlWindow()
		{
			return new WindowAccumulatedFlow { DataContext = Layer, Owner = ParentWindow };
		}

        private void createAccumulatedFlow(RasterStoreFast rasterStoreSurface)
        {
	        // A result already on the data is shown directly, and no worker is started.
	        if (_data.ResultRasterStore != null)
            {
	            displayResultRasterStore(MapControl, _data, _data.ResultRasterStore);
                return;
            }

			//create new accumulated flow result.
			BackgroundWorker worker = new BackgroundWorker { WorkerSupportsCancellation = true, WorkerReportsProgress = true };
			worker.DoWork += (s, args) =>
			{
				if (Thread.CurrentThread.Name == null) Thread.CurrentThread.Name = "Accumulate flow calculator";
				try
				{
					// Runs on the worker thread; progress is forwarded through the worker so
					// ProgressChanged updates the busy indicator on the UI thread, and a
					// cancellation leaves Result null.
					args.Result = AccumulatedFlow.Accumulate(rasterStoreSurface,
						(_, e) => { worker.ReportProgress(e.ProgressPercentage, e.UserState); },
						worker.GetCancellationToken());
				}
				catch (OperationCanceledException)
				{
				}
			};
			worker.RunWorkerCompleted += (s, args) =>
			{
				if (_worker == worker) _worker = null;
				// A cancelled worker has been superseded or the window is closing, so it leaves
				// the busy indicator to the newer run and shows nothing.
				if (_isClosing || worker.CancellationPending) return;

				if (args.Error != null) Telemetry.TrackException(args.Error);
				else if (args.Result != null)
				{
					_data.ResultRasterStore = (RasterStoreFast)args.Result;
					displayResultRasterStore(MapControl, _data, _data.ResultRasterStore);
				}
				_data.BusyStatus.ShowBusyIndicator = false;
			};
			worker.ProgressChanged += (s, args) =>
			{
				string text = args.UserState.ToString();
				// The text is assigned only when it differs, to avoid a change notification on
				// every progress report.
				if (_data.BusyStatus.BusyIndicatorText != text) _data.BusyStatus.BusyIndicatorText = text;
				_data.BusyStatus.BusyIndicatorProgressValue = args.ProgressPercentage;
			};
			_data.BusyStatus.BusyIndicatorText = "Creating accumulated flow...";
			_data.BusyStatus.ShowBusyIndicator = true;
			_data.BusyStatus.BusyIndicatorProgressValue = 0;

			// The previous worker is cancelled before the new one is recorded and started, so its
			// completion handler sees CancellationPending and exits.
			_worker?.CancelAsync();
			_worker = worker;
			worker.RunWorkerAsync();
			
		}

		#region Static Methods
		private static void displayResultRasterStore(MapControl MapControl, AccumulatedFlowData data, RasterStoreFast result)
		{
			// TrimRaster must run before AddRasterData because it replaces data.ResultBitmap with
			// the bitmap drawn from the trimmed grid.
			MapControl.DeleteRasterLayer(LAYER_NAME);
			RasterStoreFast clone = TrimRaster(data, result.Clone());
			MapControl.AddRasterData(LAYER_NAME, clone.Envelope, data.ResultBitmap);
			MapControl.SetLayerOpacity(LAYER_NAME, data.Opacity / 100.0);
		}

		/// <summary>
		/// Mutates the grid of the store passed in, which is why callers pass a clone of the cached
		/// result.
		/// </summary>
		public static RasterStoreFast TrimRaster(AccumulatedFlowData data, RasterStoreFast rasterStore)
		{
			// Equals Range^(p/100) - 1 offset by Minimum: with Range 10000, Minimum 0 and p 50,
			// the threshold is 99, and cells below it become NullValue; p 0 keeps everything at or
			// above Minimum.
			double minForLabels = Math.Pow(Math.E, Math.Log(rasterStore.ZStatistics.Range) * data.MinAccumulatedFlowPercentArea / 100) - 1;

			minForLabels = rasterStore.ZStatistics.Minimum + minForLabels;
			rasterStore.Grid = GridHelpers.ReplaceIfValueLessThan(rasterStore.Grid, minForLabels, 
				rasterStore.NullValue, rasterStore.NullValue);

			data.ResultBitmap = BitmapHelpers.CreateBitmapUsingContinuousColors(rasterStore);

			return rasterStore;
		}
		#endregion

		public void OutputSurfaceLayer()
        {
	        // Clone dereferences ResultRasterStore, so a result must already have been computed;
	        // trimming also refreshes ResultBitmap, which is then used as the layer's
	        // ElevationBitmap.
	        RasterStore clone = TrimRaster(_data, _data.ResultRasterStore.Clone());

	        if (clone != null)
	        {
		        // Create a design elevation layer to pass along to the LayerAddDesignElevation command.
		        ElevationLayerVariables layer = new ElevationLayerVariables
		        {
			        GridLayer = new SerializableGridLayer
			        {
				        Grid = clone.GetGrid(),
				        UtmNS = clone.UTMNS,
				        UtmZone = clone.UTMZone,
				        PixelSize = clone.CellWidth,
				        Origin = new Point(clone.Envelope.X, clone.Envelope.Y),
				        NullValue = clone.NullValue
			        },
			        DisplayName = "Accumulated Flow",
			        SurfaceType = SurfaceType.AccumulatedFlow,
			        DataUnits = "SQUAREMETERS",
			        SourceColorTableList = clone.ColorTableList,
			        SourceContinuousColorTable = clone.ContinuousColorTable,
			        ElevationBitmap = _data.ResultBitmap
		        };

				// Add the LayerAddDesignElevation command using the ELevationLayer created above.
                Tuple<ElevationLayerVariables, ElevationLayerVariables, int, bool, SerializableGridLayer> layerValues =
                    Tuple.Create<ElevationLayerVariables, ElevationLayerVariables, int, bool, SerializableGridLayer>(layer, null, 0, true, null);

                LayerAddDesignElevation.Execute(layerValues, MapControl);
			}
        }

		public void OutputFlowPaths()
        {
			//This is an implementation of this paper: http://grass.itc.it/workshops2005/proceedings/papers/mitasova3.pdf
			if (_data.ResultRasterStore is RasterStoreFast result)
			{
				// The grid is indexed [X, Y] with width as its first dimension, and cell indices
				// are row-major.
				double[,] resultGrid = result.GetGrid();
				double nullValue = result.NullValue;
				int width = resultGrid.GetLength(0), height = resultGrid.GetLength(1);
				double pixelSize = result.CellWidth;
				Rect envelope = result.Envelope;
				double[,] sourceGrid = SourceRasterStore.GetGrid();

				double minForLabels = Math.Pow(Math.E, Math.Log(result.ZStatistics.Range) * _data.MinAccumulatedFlowPercentArea / 100) - 1;
				//Sometimes the minimum is not zero. This protects against it.
				minForLabels = result.ZStatistics.Minimum + minForLabels;
				// Applies the same threshold as TrimRaster so that only cells shown on the map can
				// seed or extend a path.
				resultGrid = GridHelpers.ReplaceIfValueLessThan(resultGrid, minForLabels, nullValue, nullValue);

				//Holds result of split pathways
				List<List<uint>> scratchPaths = new List<List<uint>>();
				//holds rows in z decreasing order of all nonnull points
				BitArray bitArray = resultGrid.GetNonNullBitmaskFromGrid(nullValue);
				List<KeyValuePair<uint, double>> sortedLocations = resultGrid.GetNonNullValuesAndPositions(nullValue);
				// Descending by flow value, so each path begins at the highest-flow cell that is
				// still remaining.
				sortedLocations.Sort((x, y) => y.Value.CompareTo(x.Value));
				// The drs and dcs arrays pair up to give the eight neighbour offsets, and the
				// centre cell is left out.
				int[] drs = new int[8] { -1, -1, -1, 0, 0, 1, 1, 1 };
				int[] dcs = new int[8] { -1, 0, 1, -1, 1, -1, 0, 1 };
				bool findPaths = true;
				while (findPaths)
				{
					uint index = sortedLocations[0].Key;
					double previousValue = sortedLocations[0].Value;

					sortedLocations.RemoveAt(0);
					Point<int> current = GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(width, height, index);
					List<uint> scratchPath = new List<uint> { index };
					bool findPath = true;
					try
					{
						while (findPath)
						{
							int nextPointIndex = -1;
							double nextValue = Double.MinValue;
						
							// Find the next downstream point
							for (int i = 0; i < 8; i++)
							{
								Point<int> offset = new Point<int>(current.X + drs[i], current.Y + dcs[i]);

								if (offset.X >= 0 && offset.Y >= 0 && offset.X < width && offset.Y < height)
								{
									uint nextIndex =
										BitArray2D.GetRowMajorOrderIndexWithoutBoundsChecks(width,
											offset.X, offset.Y);
									if (bitArray[(int)nextIndex])
									{
										double value = resultGrid[offset.X, offset.Y];
										// Steps to the largest neighbour value not above the
										// current one; from 120 with neighbours 130, 110 and 90,
										// it picks 110.
										if (value <= previousValue && value > nextValue)
										{
											nextValue = value;
											nextPointIndex = (int)nextIndex;
											double sourceValue = sourceGrid[offset.X, offset.Y];
										}
									}
								}
							}

							if (nextPointIndex >= 0)
							{
								scratchPath.Add((uint)nextPointIndex);
								bitArray[nextPointIndex] = false;
								// Removes the chosen cell from the seed list by a linear search,
								// so it never starts a later path.
								KeyValuePair<uint, double> elem = sortedLocations.Where(kvp => (int)kvp.Key == nextPointIndex).FirstOrDefault();
								sortedLocations.Remove(elem);
								index = (uint)nextPointIndex;
								current = GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(width, height, index);
								previousValue = nextValue;
							}
							else
							{
								scratchPaths.Add(scratchPath);
								findPath = false;
							}
							// We're done when all our bits are off
							if (sortedLocations.Count == 0) findPaths = false;
						}
					}
					catch (Exception e)
					{
						// A failure in one path is logged, and tracing continues with the next
						// seed.
						Telemetry.TrackException(e);
						Console.WriteLine(e.Message);
					}
				}

				if (scratchPaths.Count > 0)
				{
					List<List<XYZPoint>> ZPoints = new List<List<XYZPoint>>(scratchPaths.Count);
					try
					{
						foreach (var scratchPath in scratchPaths)
						{
							// Single-cell paths are dropped, since a line needs at least two
							// points.
							if (scratchPath.Count > 1)
							{
								// Cells become UTM points and are then simplified by
								// Douglas-Peucker with a tolerance of 1.
								List<Point> utmPoints = Shapes2DHelper.LineSimplifier.DouglasPeuckerReduction(
									scratchPath.Select(p => RasterMorphs.GridPoint2UTM(pixelSize, pixelSize, envelope,
										GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(width, height, p))).ToList(), 1);
								//Create a list with both utm position and value.
								List<XYZPoint> xyzPoints = new List<XYZPoint>(utmPoints.Count);
								foreach (var point in utmPoints)
								{
									// Z is the source surface elevation at each point, not the
									// accumulated flow value.
									xyzPoints.Add(new XYZPoint(point.X, point.Y, RasterMorphs.GetRasterValue(
										SourceRasterStore, point.X, point.Y) ?? 0)); //null shouldn't happen, so set to 0
								}

								// Reversing when the end is higher makes every line run from its
								// higher end to its lower end.
								if (xyzPoints[xyzPoints.Count - 1].Z > xyzPoints[0].Z) xyzPoints.Reverse();
								ZPoints.Add(xyzPoints);
							}
						}
					}
					catch (Exception e)
					{
						Telemetry.TrackException(e);
						Console.WriteLine(e.Message);
					}

					PolylineOverlay polylineOverlay = PolylineOverlay.CreatePolyline(ZPoints,
						width, height,
						_data.ResultRasterStore.UTMZone,
						_data.ResultRasterStore.UTMNS,
						"Accumulated Flow Paths");
					if (polylineOverlay != null)
					{
						polylineOverlay.IsActive = true;
						// Inserted on the UI thread because this method runs from Task.Run, and
						// index 0 places the new overlay first in the list.
						DispatcherHelper.RunOnUI(() => _data.ProjVars.OverlayLayers.Insert(0, polylineOverlay));
					}
				}
			}
		}

		public void OnClosing()
		{
			// Set before cancelling so that a completion handler that runs afterwards does not
			// display a result or touch the busy indicator.
			_isClosing = true;
			if (_worker != null) _worker.CancelAsync();
			Layer.BusyStatus.ShowBusyIndicator = false;
		}
		#endregion
	}
}
