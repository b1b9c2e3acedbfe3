/*
 * Lets the user click a region on the map and smooths the top elevation surface around that
 * region's boundary until slopes fall under the limit, then shows the result as a temporary design
 * surface. A mouse-down gathers the surface grid and the region's boundary points on the UI
 * thread. It then runs the proximity map and slope reduction on a background task and returns to
 * the dispatcher to report the outcome and swap in the preview layer. The preview surfaces are
 * tracked in one list shared by showPreviewLayer, DeletePreviewLayers and PersistChanges; the
 * control window calls one of the last two to either remove the previews or keep them as permanent
 * layers.
 */
using ControlLayerManagement.Commands;
using ControlLayerManagement.Models;
using ControlOverlays;
using MapLib;
using Mapper;
using Mapper.HelperCode;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommonLib.HelperCode;
using System.Xml.Serialization;
using System.IO;
using System.Xml.XPath;
using System.Linq;
using System.Runtime.CompilerServices;
using SurfaceLib.HelperCode;
using static SurfaceLib.HelperCode.PlanarSmoothing;
using SurfaceLib;
using System.Resources;
using GradeDesignProjectVariables;

#nullable enable

namespace ControlRegionBlending
{
    public class RegionBlendingEditor : OverlayEditor
    {
        readonly SerializableGridLayer _surfaceOriginalGrid;

        readonly SerializableGridLayer _surfaceUndoGrid;

        /// <summary>
        /// Null when the layer is not a RegionBlendingData.
        /// </summary>
        private RegionBlendingData? _data
        {
            get { return Layer as RegionBlendingData; }
        }
        public const string TEMP_CUTFILL_SURFACE_NAME = "Temporary Cut/Fill Surface";

        private ElevationLayerVariables? _activeDesignSurface = null;

        /// <summary>
        /// Preview surfaces made since the last persist or delete; HasChanges is true while this
        /// holds any.
        /// </summary>
        private readonly List<LayerVariables> _createdDesignSurfaces = new List<LayerVariables>();

        public RegionBlendingEditor(MapControl mapper, RegionBlendingData layer) : base(mapper, layer)
        {
        }

        /// <summary>
        /// Called from the control window's Loaded handler, so the three blending settings are
        /// registered once the window exists.
        /// </summary>
        internal void OnLoaded()
        {
            InitializeProperties(_data!, nameof(_data.MaxSlope), 
                nameof(_data.BlendDistance),
                nameof(_data.BlendAllRegionParts));
        }

        public override MappingCursorType CreateCursor => MappingCursorType.PickPoint;

        public override MappingCursorType EditCursor => CreateCursor;

        protected override void Deactivate()
        {
            // Returns early when not active, so a repeated deactivation leaves the cursor alone.
            if (!_active)
            {
                return;
            }
            MapControl.TypeOfCursor = MappingCursorType.Default;
            base.Deactivate();
        }

        public override void Update()
        {
        }

        protected override void MapControl_MouseDownEvent(object sender, MapControl.OnMouseUpOrDownEventArgs e)
        {
            Point sceneCoordinate = e.location_Real;

            var projVars = _data.ProjVars;
            if (projVars.ElevationLayers == null)
            {
                MessageBox.Show("Please click in the region you wish to smooth with a valid surface shown.");
                return;
            }
            // Picks the top surface at the click point from the project's elevation layers; if
            // none is found, the user is told and nothing runs.
            ElevationLayerVariables? inputSurface = ElevationLayerVariables.FindTopSurface(sceneCoordinate, projVars.ElevationLayers.Cast<ElevationLayerVariables>(), true);
            if (inputSurface == null)
            {
                MessageBox.Show("Please click in the region you wish to smooth with a valid surface shown.");
                return;
            }
            if (_data.StartingSurface != inputSurface)
            {
                _data.StartingSurface = inputSurface;
            }

            RasterStoreFast raster = SerializableGridLayerHelpers.ToRasterStore(inputSurface.GridLayer, "Serialized Grid");

            // Also returns the particular polygon of the region that was clicked, which is used
            // when only that part is blended.
            var region = projVars.RegionLayers.FindRegion(sceneCoordinate, out RegionPolygon? regionPolygon);
            if (region == null || regionPolygon == null)
            {
                MessageBox.Show("Please click in the region you wish to smooth. If you wish to smooth two regions you can click on one (and smooth it) then the other");
                return;
            }
            List<Point> regionPoints;
            // With the flag set, every vertex of the region forms the path; otherwise only the
            // clicked polygon's points are used.
            if (_data.BlendAllRegionParts)
            {
                regionPoints = region.Vertices.ToList();
            }
            else
            {
                regionPoints = region.GetRegionPolygonPoints(regionPolygon);
            }

            _data.BusyStatus.Start("Smoothing region boundaries", true, null, 0, true);

            // Repeats the first point at the end so the path closes, and the edge back to the
            // start is also covered by the proximity map.
            regionPoints.Add(regionPoints[0]);

            // The kernel is at least three cells wide and otherwise a tenth of the blend distance;
            // with 1 m cells, a distance of 20 gives max(3, 2) = 3, and a distance of 100 gives
            // max(3, 10) = 10.
            double kernelSizeInMeters = Math.Max(3 * raster.CellWidth, _data.BlendDistance / 10);
            // Copied into locals so the background task uses the values from click time, even if
            // the settings are edited while it runs.
            double touchDistance = _data.BlendDistance;
            double maxSlope = _data.MaxSlope;

            var cancelToken = _data.BusyStatus.CancellationToken;
            // The continuation runs whether the task finished or was cancelled. Reading Result
            // rethrows the task's exception wrapped in an AggregateException, and only
            // cancellation is caught here.
            Task.Run(() =>
            {
                return runRegionSmoothComputation(raster, maxSlope, kernelSizeInMeters, regionPoints,
                        touchDistance, _data.BusyStatus.ProgressChangedEventHandler, cancelToken);
            }).ContinueWith((task) =>
            {
                // These defaults stay in place when the task was cancelled before a grid was made;
                // that run then shows nothing and leaves Apply as it was.
                BlendResult outcome = BlendResult.MoreToGo;
                double biggestSlope = double.NaN;
                double[,]? updatedGrid = null;
                try
                {
                    (outcome, biggestSlope, updatedGrid) = task.Result;
                }
                catch (AggregateException af) when (af.InnerExceptions.Any(inner => inner is OperationCanceledException))
                {
                    // ignore cancels
                }
                // Results are handled on the UI thread because message boxes and layer changes
                // must happen there.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // The busy indicator is cleared before any message box is shown, so the run no
                    // longer shows as busy while the user reads the outcome.
                    _data.BusyStatus.FinishAndResetCancelled();
                    // A null grid means the run was cancelled, so nothing is shown and CanApply
                    // keeps its previous value.
                    if (updatedGrid == null)
                    {
                        return;
                    }
                    bool shouldShowPreview = true;
                    // Only the no-steep-slope outcome suppresses the preview and clears CanApply;
                    // stalled, completed and unfinished runs all show the grid and enable Apply.
                    switch (outcome)
                    {
                        case BlendResult.MaxSlopeNotPresent:
                            MessageBoxHelper.Show($"Nothing to do, because slope wasn't bigger than {maxSlope:N2}%");
                            shouldShowPreview = false;
                            break;
                        case BlendResult.Stalled:
                            MessageBoxHelper.Show($"Could only blend to {biggestSlope:N2}%. For more, increase the blend distance.");
                            break;
                        case BlendResult.Completed:
                            MessageBoxHelper.Show($"Blend successful!");
                            break;
                        default:
                        case BlendResult.MoreToGo:
                            MessageBoxHelper.Show($"We had to stop with slopes above {maxSlope:N2}%. " +
                                $"We achieved {biggestSlope:N2}%." + Environment.NewLine +
                                $"You can resume by clicking apply again.");
                            break;
                    }
                    _data.CanApply = shouldShowPreview;
                    if (shouldShowPreview)
                    {
                        var surface = inputSurface;
                        showPreviewLayer(_data.ProjVars!.ElevationLayers!, surface, updatedGrid!);
                    }
                });
            });
        }

        /// <summary>
        /// Builds a proximity map within bufferMeters of the closed region path over the raster,
        /// then passes it, the grid, a square kernel and the slope limit to KillSlopes. It returns
        /// that call's outcome, the largest remaining slope and the new grid. Progress text is
        /// reported before each of the two stages.
        /// </summary>
        private (BlendResult, double, double[,]?) runRegionSmoothComputation(
            RasterStoreFast raster, double maxSlopePerCent, double kernelSizeInMeters,
            List<Point> regionPoints, double bufferMeters,
            ProgressChangedEventHandler? progressUpdater = null, CancellationToken token = default)
        {
            progressUpdater?.Invoke(this, new ProgressChangedEventArgs(0, "Mapping blend..."));

            var dist = GridHelpers.MakeProximityMapByPath((float)bufferMeters, regionPoints, raster, progressUpdater, token);
                
            progressUpdater?.Invoke(this, new ProgressChangedEventArgs(0, "Blending..."));

            // Checked between the two long stages; the OperationCanceledException thrown here
            // reaches the continuation inside an AggregateException and is ignored there.
            token.ThrowIfCancellationRequested();
                
            var buffer = new SmoothingKernel(raster.CellWidth, 0, kernelSizeInMeters, kernelSizeInMeters);

            return PlanarSmoothing.KillSlopes(raster.Grid, raster.NullValue, raster.CellWidth, buffer,
                maxSlopePerCent, 1000, dist, progressUpdater, token);
        }

        public bool HasChanges
        {
            get { return _createdDesignSurfaces?.Any() == true; }
        }

        private void showPreviewLayer(LayerVariablesCollection elevationLayers, ElevationLayerVariables sourceLayer, double[,] designGrid)
        {
            if (sourceLayer == null)
            {
                return;
            }
            
            // The previous preview is found by NameOrId. If no layer matches, the index is -1 and
            // nothing is deleted.
            if (_activeDesignSurface != null)
            {
                var index = elevationLayers.IndexOf(elevationLayers.Where(l => l.NameOrId == _activeDesignSurface.NameOrId).FirstOrDefault());
                if (index != -1)
                {
                    LayerDelete.Execute(Tuple.Create(elevationLayers, index), MapControl);
                }
            }

            // Only the newest preview is tracked from here on; the one deleted above, or one that
            // was not found, is dropped from the list.
            _createdDesignSurfaces.Clear();
            // The new preview copies the clicked source layer, is marked as a temporary design
            // surface, and is given the smoothed grid, so the source layer itself is not edited
            // here.
            _activeDesignSurface = sourceLayer.Clone();
            _activeDesignSurface!.SurfaceType = SurfaceType.DesignSurface;
            _activeDesignSurface.IsTemporaryLayer = true;
            _activeDesignSurface.DisplayName = "Smoothed Region Surface";
            _activeDesignSurface.GridLayer.Grid = designGrid;
            _activeDesignSurface.IsActive = true;
            _createdDesignSurfaces.Add(_activeDesignSurface);
            LayerAddDesignElevation.Execute(Tuple.Create(_activeDesignSurface, _activeDesignSurface, 0, true, (SerializableGridLayer?)null), MapControl);
        }

        /// <summary>
        /// Flattens all region lines and drops points that fall on the raster's boundary. The
        /// remaining points are split into chunks wherever two neighbours are more than four cell
        /// heights apart; with 1 m cells, a jump of 8 starts a new chunk, while a jump of 3 does
        /// not. Nothing is yielded when every point lies on the boundary.
        /// </summary>
        public static IEnumerable<IEnumerable<Point>> GetInternalRegionBorders(IEnumerable<IEnumerable<Point>> regionLines, RasterStoreFast raster)
        {
            var boundary = regionLines.SelectMany(b => b).Where(point => !RasterMorphs.IsOnBoundry(raster, RasterMorphs.UTM2GridPoint(raster, point))).ToList();
            if (!boundary.Any()) { yield break; }
            int currentChunk = 0;
            for (int i = 1; i < boundary.Count; i++)
            {
                var prev = boundary[i - 1];
                if ((boundary[i] - prev).Length > raster.CellHeight * 4)
                {
                    yield return boundary.Slice(currentChunk, i).ToList();
                    currentChunk = i;
                }
            }
            if (currentChunk != boundary.Count)
            {
                yield return boundary.Slice(currentChunk).ToList();
            }
        }

        public override void Clear()
        {
        }

        protected override void OnLayerPropertyChanged(object? sender, PropertyChangedEventArgs args)
        {
            base.OnLayerPropertyChanged(sender, args);
        }
        /// <summary>
        /// The window binds to this editor's layer and is owned by the parent window, so its
        /// buttons reach the editor through the layer.
        /// </summary>
        public override Window CreateControlWindow()
        {
            var window = new WindowRegionBlendingControls()
            {
                DataContext = Layer,
                Owner = ParentWindow,
            };
            return window;
        }

        public void DeletePreviewLayers()
        {
            // Removes every tracked preview in one delete command, then forgets them so HasChanges
            // becomes false.
            var layersToDelete = _createdDesignSurfaces.Cast<LayerVariables>().ToList();
            LayersDelete.Execute(Tuple.Create<LayerVariablesCollection, List<LayerVariables>>(_data!.ProjVars!.ElevationLayers!, layersToDelete), MapControl);
            _createdDesignSurfaces.Clear();
            _activeDesignSurface = null;
        }

        /// <summary>
        /// Clearing IsTemporaryLayer keeps the surfaces as ordinary layers. Emptying the list
        /// afterwards means a later DeletePreviewLayers or closing prompt no longer touches them.
        /// </summary>
        public void PersistChanges()
        {
            foreach (var layer in _createdDesignSurfaces)
            {
                if (layer is ElevationLayerVariables elevationLayer)
                {
                    elevationLayer.IsTemporaryLayer = false;
                }
            }
            _createdDesignSurfaces.Clear();
            _activeDesignSurface = null;
        }
    }
}
