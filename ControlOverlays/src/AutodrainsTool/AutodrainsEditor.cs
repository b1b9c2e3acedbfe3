/*
 * Computes drain lines for an AutodrainsData layer and shows them on the map as dashed blue
 * polylines. UpdateAsync smooths the visible elevation raster, runs the AutoDrains calculation,
 * simplifies each line, stores the points in Paths and redraws the shapes layer, clearing IsDirty
 * on success. The smoothed raster is reused only while one is cached and neither the smoothing
 * strength nor the source surface has changed. Cancellation through the BusyStatus token makes it
 * return false. LoadCachedProperties and CacheProperties restore and save the tool's parameters
 * between uses.
 */
using Mapper;
using Mapper.HelperCode;
using ControlLayerManagement.Models;
using CommonLib.HelperCode;
using ControlOverlays.Models;
using Shapes;
using Shapes2DHelper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using MapLib;
using SurfaceLib.HelperCode;
using SurfaceLib.Models;

namespace ControlOverlays.AutodrainsTool
{
    public class AutodrainsEditor : OverlayEditor
    {
        private RasterStoreFast _cachedSmoothRaster;
        /// <summary>
        /// Starts at -1 so it cannot equal any requested strength before the first smoothing.
        /// </summary>
        private double _cachedSmoothStrength = -1.0;


        public AutodrainsEditor(MapControl mapper, AutodrainsData layer) : base(mapper, layer)
        {

        }

        private AutodrainsData _data => Layer as AutodrainsData;


        public override MappingCursorType CreateCursor => MappingCursorType.Default;  // does not interact with the map

        public override MappingCursorType EditCursor => MappingCursorType.Default;    // does not interact with the map

        public override Window CreateControlWindow()
        {
            return new WindowAutodrains { DataContext = Layer, Owner = ParentWindow };
        }

        public async Task<bool> UpdateAsync()
        {
            using (_data.BusyStatus.Start("Calculating drains"))
                try
                {
                    var canceler = _data.BusyStatus.CancellationToken;

                    var smoothLevel = _data.Core.SurfaceSmoothStrength;

                    // Smoothing runs again when nothing is cached, the strength changed, or a
                    // surface change set SourceSurfaceDirty.
                    if (_cachedSmoothRaster == null || smoothLevel != _cachedSmoothStrength || _data.SourceSurfaceDirty)
                    {
                        _data.BusyStatus.BusyIndicatorText = "Smoothing surface";
                        _data.BusyStatus.BusyIndicatorIsIndeterminate = true;
                        canceler.ThrowIfCancellationRequested();

                        var sourceRaster = _data.ElevationLayers.GetVisibleElevations(false);

                        //smooth the surface if requested
                        if (smoothLevel > 0)
                        {
                            var pixelSize = sourceRaster.CellHeight;
                            // The kernel is never smaller than one cell: with 0.5 cells a strength
                            // of 0.2 gives 0.5, while a strength of 2 gives 2.
                            var kernelSize = Math.Max(1 * pixelSize, smoothLevel);  // we don't want to be smaller than the original grid pixel size, so use max value

                            // The smoothing runs on the thread pool and observes the same
                            // cancellation token.
                            _cachedSmoothRaster = await Task.Run(() => sourceRaster.Clone(PlanarSmoothing.SmoothField(sourceRaster.GetGrid(), sourceRaster.NullValue, pixelSize, 0, kernelSize, kernelSize, canceler)));
                        }
                        else
                        {
                            // A strength of zero or less uses the visible elevations unsmoothed.
                            _cachedSmoothRaster = sourceRaster;
                        }

                        // The flags are reset only after a new raster exists, so a cancelled
                        // smoothing leaves them set for the next call.
                        _data.SourceSurfaceDirty = false;
                        _cachedSmoothStrength = smoothLevel;
                    }

                    _data.BusyStatus.BusyIndicatorIsIndeterminate = false;
                    _data.BusyStatus.BusyIndicatorText = "Calculating drains";
                    _data.Core.CellSize = _cachedSmoothRaster.CellWidth;

                    //calculate the drains
                    var lines = (await _data.Core.CalculateAutoDrainsAsync(_cachedSmoothRaster, null, _data.BusyStatus.ProgressChangedEventHandler, canceler)).ToList();
                    // Exactly 100 lines still proceed without asking.
                    if (lines.Count > 100)
                    {
                        var response = MessageBoxHelper.ShowResult($"We generated {lines.Count} drains with the given parameters. To render this on the map will take quite a while. Do you want to proceed?", "That's a lot of drains", MessageBoxButton.YesNo);
                        // Declining leaves Paths, IsDirty and the previously drawn shapes
                        // unchanged.
                        if (response != MessageBoxResult.Yes)
                            return false;
                    }

                    canceler.ThrowIfCancellationRequested();

                    //update drawing for preview
                    int rgbCounter = 1;
                    var shapes = new List<ShapePolyLine>();
                    var paths = new List<List<Point>>();
                    foreach (var line in lines)
                    {
                        canceler.ThrowIfCancellationRequested();

                        //simplify line
                        var path = line.Points.DouglasPeuckerReduction2D(_cachedSmoothRaster.CellWidth / 2.0).Select(p => new Point(p.X, p.Y)).ToArray();
                        // Lines reduced to fewer than two points are dropped from both paths and
                        // shapes, keeping the two lists aligned.
                        if (path.Length >= 2)
                        {
                            paths.Add(path.ToList());

                            // The counter advances only for kept lines, so the values run 1, 2, 3
                            // without gaps.
                            var p = new ShapePolyLine(path, Colors.Blue, 2, DashStyles.Dash, PenLineCap.Flat, null, rgbCounter++);

                            shapes.Add(p);
                        }
                    }


                    _data.Paths = paths;
                    // Clear removes the old shapes but also drops the cached smoothed raster, so
                    // the next update smooths again.
                    Clear();
                    MapControl.UpdateInteractiveShapes(MapperLayerNameShapes, shapes);
                    SetZIndex(ZIndex);
                    _data.IsDirty = false;
                }
                catch (OperationCanceledException)
                {
                    return false;
                }

            return true;
        }



        /// <summary>
        /// The result of UpdateAsync is discarded here; callers that need it await UpdateAsync
        /// directly.
        /// </summary>
        public override async void Update()
        {
            await UpdateAsync();
        }

        public override void Clear()
        {
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes);
            _cachedSmoothRaster = null;
        }



        public void LoadCachedProperties()
        {
            InitializeProperties(_data, nameof(_data.EditCreatedLayer));
            // Restores the same five calculator parameters that CacheProperties saves.
            InitializeProperties(_data.Core, nameof(_data.Core.SmoothStrength),nameof(_data.Core.SurfaceSmoothStrength), nameof(_data.Core.MinDrainDistance), nameof(_data.Core.MinDrainArea), nameof(_data.Core.MinDrainVolumeM3));

        }

        public void CacheProperties()
        {
            // Values are stored per type and property name: EditCreatedLayer under AutodrainsData,
            // the calculator parameters under AutoDrains.
            CacheLastEditedPropertyValue(typeof(AutodrainsData), nameof(_data.EditCreatedLayer), _data.EditCreatedLayer);
            var typ = typeof(AutoDrains);
            CacheLastEditedPropertyValue(typ, nameof(_data.Core.SmoothStrength), _data.Core.SmoothStrength);
            CacheLastEditedPropertyValue(typ, nameof(_data.Core.SurfaceSmoothStrength), _data.Core.SurfaceSmoothStrength);
            CacheLastEditedPropertyValue(typ, nameof(_data.Core.MinDrainDistance), _data.Core.MinDrainDistance);
            CacheLastEditedPropertyValue(typ, nameof(_data.Core.MinDrainArea), _data.Core.MinDrainArea);
            CacheLastEditedPropertyValue(typ, nameof(_data.Core.MinDrainVolumeM3), _data.Core.MinDrainVolumeM3);
        }
    }
}
