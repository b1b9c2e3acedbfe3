using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

using MapLib;

using ControlLayerManagement.Commands;
using ControlLayerManagement.Models;

using NGettext.Wpf;
using System.Collections;
using Shapes2DHelper;
using CommonLib.HelperCode;
using ControlOverlays.Models;
using System.Collections.Generic;
using System.Linq;
using CommonLib;


namespace ControlDepressionsBreach
{
	public partial class WindowDepressionsBreachControls : Window
	{
		private const string BreachLayerSuffix = " (breached)";

        public WindowDepressionsBreachControls()
		{
			InitializeComponent();
			this.Closing += this.onClosing;
			this.Closed += this.onClosed;
		}

		private DepressionsBreachData _data { get { return DataContext as DepressionsBreachData; } }
		private DepressionsBreachEditor _editor { get { return _data.Editor as DepressionsBreachEditor; } }

		private void onClickApply(object sender, RoutedEventArgs args)
		{
			_editor.Calculate();
		}

		private void onClickClose(object sender, RoutedEventArgs args)
		{
			// Closing first runs onClosing and onClosed, which clear the editor and hide the busy
			// indicator; the result store read below must still hold the result after that.
			this.Close();

			// Convert to design surface and add.

			var results = _data.ResultRasterStore;
			if (results == null) return;

			var elev = _data.SurfaceLayer;
			var layer = new ElevationLayerVariables()
			{
				GridLayer = new SerializableGridLayer()
				{
					Grid = results.GetGrid(),
					UtmZone = elev.GridLayer.UtmZone,
					UtmNS = elev.GridLayer.UtmNS,
					Origin = new System.Windows.Point(results.Envelope.X, results.Envelope.Y),
					PixelSize = results.CellWidth,
					NullValue = results.NullValue
				},
				DisplayName = elev.DisplayName.Replace(BreachLayerSuffix, "") + BreachLayerSuffix,
				DataUnits = "METERS",
				SurfaceType = elev.SurfaceType 
			};

			// Passing the source layer as the second tuple item updates that layer in place;
			// passing null adds a new design layer.
			if (_data.OutputNewSurface)
			{
				#region Add design layer

				var addTuple = new Tuple<ElevationLayerVariables, ElevationLayerVariables, int, bool, SerializableGridLayer>(layer, null, 0, true, null);
				LayerAddDesignElevation.Execute(addTuple, _editor.MapControl);

				#endregion
			}
			else
			{
				// overwrite/update existing elevation layer
				var addTuple = new Tuple<ElevationLayerVariables, ElevationLayerVariables, int, bool, SerializableGridLayer>
					(layer, elev, 0, true, null);
				LayerAddDesignElevation.Execute(addTuple, _editor.MapControl);

			}

			// Output breach paths as a polyline overlay if the option is checked
			if (_data.OutputBreachPaths)
			{
				createBreachPaths(layer, elev);
			}

		}

		/// <summary>
		/// Gets breach path location as a grid, and outputs the paths in XYZPolyLines and adds a 
		/// PolylineOverlay to the active layers
		/// </summary>
		/// <param name="newLayer">The new elevation layer</param>
		/// <param name="sourceLayer">The source elevation layer</param>
		private void createBreachPaths(ElevationLayerVariables newLayer, ElevationLayerVariables sourceLayer)
		{
			// The breached grid is compared cell by cell with the source grid; cells that are
			// unchanged become null, leaving only cells lowered by breaching.
			var breaches = newLayer.GridLayer.Grid;
			var depressions = sourceLayer.GridLayer.Grid;
			// Keep only the cells that differ between the breached and source grids
			var paths = GridHelpers.ReplaceValueIfSameInBothGrids(breaches, depressions,
				sourceLayer.GridLayer.NullValue, sourceLayer.GridLayer.NullValue);

			outputFlowPaths(paths, sourceLayer.GridLayer.NullValue, sourceLayer.GridLayer.PixelSize, sourceLayer.GridLayer.Envelope);
		}

		/// <summary>
		/// Outputs flow paths as polylines
		/// </summary>
		/// <param name="pathsGrid">Grid of breach paths</param>
		/// <param name="nullValue">Null value of the grid values</param>
		/// <param name="pixelSize">Pixel size of the grid</param>
		/// <param name="envelope">Bounding envelope of the grid</param>
		private void outputFlowPaths(double[,] pathsGrid, double nullValue, double pixelSize, Rect envelope)
		{
			if (_data.ResultRasterStore != null)
			{
				// Dimension 0 is used as width and indexes X, matching pathsGrid[X, Y] below.
				var gridLayerWidth = pathsGrid.GetLength(0);
				var gridLayerHeight = pathsGrid.GetLength(1);

				var flowPaths = new List<List<uint>>();

				bool hasFeatures = true;

				BitArray nonNullBitmask = GridHelpers.GetNonNullBitmaskFromGrid(pathsGrid, nullValue);

				var pathBreaches = GridHelpers.GetNonNullValuesAndPositions(pathsGrid, nullValue);

				if (pathBreaches.Count == 0)
				{
					// There are no breach paths
					MessageBoxHelper.Show(Translation._("There are no breach paths to create."), null);
					return;
				}

				// Sorting highest value first makes each trace start from the highest remaining
				// breach cell, so a path is followed downhill from its top.
				pathBreaches.Sort((x, y) => y.Value.CompareTo(x.Value));
				int[] neighborXs = { -1, -1, -1, 0, 0, 1, 1, 1 };
				int[] neighborYs = { -1, 0, 1, -1, 1, -1, 0, 1 };
				while (hasFeatures)
				{
					uint startCellIndex = pathBreaches[0].Key;

					double startCellValue = pathBreaches[0].Value;

					// The start cell is taken off the list but its bit stays set, so a later path
					// can still step onto it.
					pathBreaches.RemoveAt(0);
					bool hasPath = true;
					var currentGridPoint = GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(gridLayerWidth, gridLayerHeight, startCellIndex);

					var flowPathFromStart = new List<uint> { startCellIndex };
					try
					{
						while (hasPath)
						{
							// Get the next cell index in order from highest (closest to start point) or lowest depth

							int nextPointIndex = -1;

							double nextPointValue = double.MinValue;
							for (int i = 0; i < 8; i++)
							{
								var neighborPoint = new Point<int>(currentGridPoint.X + neighborXs[i], currentGridPoint.Y + neighborYs[i]);

								if ((neighborPoint.X >= 0) && (neighborPoint.Y >= 0) && (neighborPoint.X < gridLayerWidth) && (neighborPoint.Y < gridLayerHeight))
								{
									var neighborIndex = BitArray2D.GetRowMajorOrderIndexWithoutBoundsChecks(gridLayerWidth, neighborPoint.X, neighborPoint.Y);
									// The bitmask and the grid are addressed through the same
									// row-major index, so both must use this width.
									if (nonNullBitmask[(int)neighborIndex]) // non null cell, so part of a path
									{
										var neighborValue = pathsGrid[neighborPoint.X, neighborPoint.Y];

										// A neighbour qualifies only if it is not above the
										// current cell; among those the highest wins, so the walk
										// descends as gently as possible. Equal values are
										// allowed, so flat runs continue.
										if (neighborValue <= startCellValue && neighborValue > nextPointValue)
										{
											// found next lower neighbor, so record index of this
											nextPointValue = neighborValue;
											nextPointIndex = (int)neighborIndex;
										}
									}
								}
							}

							if (nextPointIndex >= 0)
							{
								// Add this point to the path
								flowPathFromStart.Add((uint)nextPointIndex);
								// Clearing the bit stops a later step or a later path from
								// revisiting this cell, which is what ends the walk on flat
								// ground.
								nonNullBitmask[nextPointIndex] = false;

								// remove the key value pair from pathBreaches
								var item = pathBreaches.Where(kvp => kvp.Key == nextPointIndex).FirstOrDefault();
								pathBreaches.Remove(item);
								startCellIndex = (uint)nextPointIndex;
								currentGridPoint = GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(gridLayerWidth, gridLayerHeight, startCellIndex);
								startCellValue = nextPointValue;
							}
							else
							{
								// no more points on this path
								flowPaths.Add(flowPathFromStart);
								hasPath = false;
							}

							// Once every breach cell is consumed the outer loop stops, even if
							// this was the last path added.
							if (pathBreaches.Count == 0)
							{
								hasFeatures = false;
							}
						}
					}
					catch (Exception ex)
					{
						// A failure while tracing is logged and the outer loop moves to the next
						// remaining start cell.
						Telemetry.TrackException(ex);
						System.Console.WriteLine(ex.Message);
					}

				}

				if (flowPaths.Count > 0)
				{
					// Flow paths found so create overlay features
					var polyLines = new List<List<XYZPoint>>(flowPaths.Count);

					try
					{
						foreach (var flowPath in flowPaths)
						{
							// if flowpath is not a line, omit it
							if (flowPath.Count > 1)
							{
								// Get flowpath coordinates; convert grid locations to UTM points
								var flowPathUTMPoints = flowPath.Select(p => RasterMorphs.GridPoint2UTM(pixelSize, pixelSize, envelope,
									GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(gridLayerWidth, gridLayerHeight, p))).ToList();
								// Simplify the flow path line
								var polyLineUTM = LineSimplifier.DouglasPeuckerReduction(flowPathUTMPoints, 1.0);

								var polyLineLength = PolyLineUtils.LengthOfPolyline(polyLineUTM);
								if (polyLineLength >= _data.MinimumBreachPathLength)
								{
									List<XYZPoint> polyLine = new List<XYZPoint>(polyLineUTM.Count);
									// get indices of points for each coord in grid
									foreach (var xyPoint in polyLineUTM)
									{
										var gridPoint = GridHelpers.GetGridLocation<double>(envelope, pathsGrid, xyPoint);
										polyLine.Add(new XYZPoint(xyPoint.X, xyPoint.Y, pathsGrid[gridPoint.X, gridPoint.Y])); // convert to XYZPoint and add
									}

									// Lines are oriented so the first point is the higher one; for
									// Z values 5 at the start and 7 at the end, the line is
									// reversed to start at 7.
									if (polyLine[polyLine.Count - 1].Z > polyLine[0].Z)
									{
										// reverse the line
										polyLine.Reverse();
									}
									polyLines.Add(polyLine);
								}
							}
						}
					}
					catch (Exception ex)
					{
						Telemetry.TrackException(ex);
						System.Console.WriteLine(ex.Message);
					}

					// The overlay is created even when every path was dropped by the length test,
					// in which case polyLines is empty.
					var newLayer = PolylineOverlay.CreatePolyline(polyLines, gridLayerWidth, gridLayerHeight, 
						_data.ResultRasterStore.UTMZone, _data.ResultRasterStore.UTMNS, "Breach Paths");
					if (newLayer != null)
					{
						newLayer.IsActive = true;
						_data.ProjVars.OverlayLayers.Insert(0, newLayer);
					}
				}
			}
		}

		private void onClickCancel(object sender, RoutedEventArgs args)
		{
			Close();
		}

		private void onClosing(object sender, CancelEventArgs args)
		{
			_editor.OnClosing();
		}

		private void onClosed(object sender, EventArgs args)
		{
			_editor.Clear();
			//use BusyIndicator
			_data.BusyStatus.ShowBusyIndicator = false;
		}
	} 
}
