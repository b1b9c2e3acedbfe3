using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using ControlOverlays;
using MapLib;
using Mapper;
using Mapper.HelperCode;
using Microsoft.Win32;

namespace ControlDepressions
{
    public class DepressionsEditor : OverlayEditor
    {
        /// <summary>
        /// Fixed name, so each run replaces the overlay of the previous run rather than adding a
        /// second one.
        /// </summary>
        public const string DEPRESSIONS_LAYER_NAME = "Depressions Layer (Temporary)";

        private RasterStore _sourceRasterStore;
        /// <summary>
        /// Volatile because the worker completion handler reads it while the window close path sets
        /// it.
        /// </summary>
        private volatile bool _isClosing;
        private BackgroundWorker _worker;

        public DepressionsEditor(MapControl mapper, DepressionsData layer)
            : base(mapper, layer)
        {
        }

        public RasterStore ResultRasterStore
        {
            get { return (Layer as DepressionsData).ResultRasterStore; }
        }

        public override MappingCursorType CreateCursor
        {
            get { return default(MappingCursorType); }
        }

        public override MappingCursorType EditCursor
        {
            get { return default(MappingCursorType); }
        }

        /// <summary>
        /// Clears old results before recomputing, so the window shows zero area until the worker
        /// finishes.
        /// </summary>
        public override void Update()
        {
            _isClosing = false;

            var data = Layer as DepressionsData;

            Clear();

            data.ResultRasterStore = null;
            data.ResultBitmap = null;
            data.DepressionAreaM2 = 0;

            // The source raster is cached across runs; only Update(true) drops it, so changes to
            // surface activation are ignored otherwise.
            if (_sourceRasterStore == null)
            {
                var activeLayers = data.GetActiveRealSurfaces();
                if (activeLayers.Count > 1)
                {
                    // Several active surfaces are merged into one grid first so the flood runs
                    // over their combined shape.
                    var layer = ElevationLayerVariables.CombineSurfaces(activeLayers);
                    _sourceRasterStore = SerializableGridLayerHelpers.ToRasterStore(layer.GridLayer, "Serialized Grid");
                }
                else if (activeLayers.Count == 1)
                {
                    _sourceRasterStore = SerializableGridLayerHelpers.ToRasterStore(activeLayers[0].GridLayer, "Serialized Grid");
                }
            }

            if (_sourceRasterStore != null )
            {
                // Depth is stored as a positive number and cells that are not ponded become null,
                // not zero.
                createDepressions2(_sourceRasterStore, false, false, data.FilterDepressions, data.MinDepressionsDepth);

            }
        }

        public void Update(bool surfacesChanged)
        {
            if (surfacesChanged)
            {
                _sourceRasterStore = null;
            }
            Update();
        }

        public override void Clear()
        {
            MapControl.DeleteRasterLayer(DEPRESSIONS_LAYER_NAME);
        }

        protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            var data = Layer as DepressionsData;// storing this auto-property in a local var, so it doesn't need to re-get backing var every time accessed in this method.

            base.OnLayerPropertyChanged(sender, args);

            switch (args.PropertyName)
            {
                case "FilterDepressions":
                case "MinDepressionsDepth":
                    Update();
                    break;
                case "Opacity":
                    MapControl.SetLayerOpacity(DEPRESSIONS_LAYER_NAME, data.Opacity / 100.0);
                    break;
            }
        }

        public override System.Windows.Window CreateControlWindow()
        {
            return new WindowDepressions
            {
                DataContext = Layer,
                Owner = ParentWindow
            };
        }

        /// <summary>
        /// Priority flood: starting from every cell on the grid edge or next to a null cell, water
        /// spreads from the lowest open elevation inward, so each interior cell ends up at the
        /// lowest spill height it can drain over. Depth is that spill height minus the ground.
        /// </summary>
        private void createDepressions2(RasterStore rasterStoreSurface, bool calculateDepressionsAsNegative, bool calculateNonDepressionsAsZero, bool limitDepressions, double minimumDepressionDepth)
        {
            var data = Layer as DepressionsData;

            double[,] gridSurface = rasterStoreSurface.GetGrid();
            int columnCount = rasterStoreSurface.ColumnCount;
            int rowCount = rasterStoreSurface.RowCount;
            double nullValue = rasterStoreSurface.NullValue;
            double cellSize = rasterStoreSurface.CellWidth;

            var worker = new BackgroundWorker
            {
                WorkerSupportsCancellation = true,
                WorkerReportsProgress = true
            };


            double maximumDepthEncountered = 0;

            worker.DoWork += (s, args) =>
            {
                args.Result = DepressionsFlood.FloodDepressions(gridSurface, columnCount, rowCount, nullValue, calculateDepressionsAsNegative, calculateNonDepressionsAsZero, limitDepressions, minimumDepressionDepth, worker, out maximumDepthEncountered);
            };

            worker.RunWorkerCompleted += (s, args) =>
            {
                _worker = null;
                // Discards the result when the window has closed, so no overlay is added after the
                // map has been cleaned up.
                if (_isClosing)
                    return;

                var depressionsRasterStore = new RasterStore(RasterDataTypes.Int32, "Depressions")
                {
                    UTMNS = rasterStoreSurface.UTMNS,
                    UTMZone = rasterStoreSurface.UTMZone,
                    ContinuousColorTable = ColorTablesLib.DefaultWaterDepthContinuousColorTable(),
                };

                depressionsRasterStore.Envelope = rasterStoreSurface.Envelope;
                depressionsRasterStore.NullValue = nullValue;
                depressionsRasterStore.SetGrid((double[,])args.Result);

                data.ResultRasterStore = depressionsRasterStore;

                //calculate area
                data.DepressionAreaM2 = depressionsRasterStore.ZStatistics.Count * depressionsRasterStore.CellArea;
                data.MaxDepthEncountered = maximumDepthEncountered;

                data.ResultBitmap = depressionsRasterStore.CreateBitmapUsingContinuousColors();
                MapControl.AddRasterData(DEPRESSIONS_LAYER_NAME,data.ResultRasterStore.Envelope , data.ResultBitmap);
                
                MapControl.SetLayerOpacity(DEPRESSIONS_LAYER_NAME, data.Opacity / 100.0);
            };

            worker.ProgressChanged += (s, args) =>
            {
            };
            _worker = worker;
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Called when editor window is closing, to ensure that no background operations are running. Background
        /// workers in this instance hold a reference to this editor.
        /// </summary>
        public void OnClosing()
        {
            _isClosing = true;
            if (_worker != null)
                _worker.CancelAsync();
            // Cancellation is only requested; DoWork never checks it, so the computation still
            // runs to the end and is discarded.
            Layer.BusyStatus.ShowBusyIndicator = false;
        }
    }
}
