using ControlLayerManagement.Commands;
using ControlLayerManagement.Models;
using ControlOverlays;
using CommonLib.HelperCode;
using GradeDesignProjectVariables;
using Mapper;
using Mapper.HelperCode;
using MapLib;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using static MapLib.SerializableGridLayerHelpers;

namespace ControlDepressionsFill
{
    public class DepressionsFillEditor : OverlayEditor
    {
        public const string DEPRESSIONSFILL_LAYER_NAME = "Filled Depressions Layer (Temporary)";

        private RasterStore _sourceRasterStore = null;
        private volatile bool _isClosing = false;

        private BackgroundWorker _worker = null;
        public DepressionsFillEditor(MapControl mapper, DepressionsFillData layer)
            : base(mapper, layer)
        {
        }

   
        public RasterStore ResultRasterStore 
        {
            get { return (Layer as DepressionsFillData).ResultRasterStore; }
        }

        public override MappingCursorType CreateCursor { get { return MappingCursorType.Default; } }
        public override MappingCursorType EditCursor { get { return MappingCursorType.Default; } }


        /// <summary>
        /// Clears the previous overlay and result, then refills. The source raster is cached, so
        /// only Update(true) rebuilds it from the active surfaces; with no active surface nothing
        /// is computed and the overlay stays empty.
        /// </summary>
        public override void Update()
        {
            _isClosing = false;

            var layer = Layer as DepressionsFillData;
            Clear();
            layer.ResultRasterStore = null;
            layer.ResultBitmap = null;
            
            if (_sourceRasterStore == null)
            {
                var elvActives = layer.GetActiveRealSurfaces();
                // Several active surfaces are merged into one grid before filling; a single one is
                // used as is.
                if (elvActives.Count > 1)
                {
                    var elvCombine = ElevationLayerVariables.CombineSurfaces(elvActives);
                    _sourceRasterStore = elvCombine.GridLayer.ToRasterStore();
                }
                else if (elvActives.Count == 1)
                {
                    _sourceRasterStore = elvActives[0].GridLayer.ToRasterStore();
                }
            }

            if (_sourceRasterStore != null)
            {
                fillDepressions(_sourceRasterStore);
            }
        }

        /// <summary>
        /// Pass true when the set or content of active surfaces changed, so the cached source
        /// raster is dropped and rebuilt.
        /// </summary>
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
            MapControl.DeleteRasterLayer(DEPRESSIONSFILL_LAYER_NAME);
        }

        protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            var layer = Layer as DepressionsFillData;
            base.OnLayerPropertyChanged(sender, args);
            if (args.PropertyName == "Opacity")
            {
                MapControl.SetLayerOpacity(DEPRESSIONSFILL_LAYER_NAME, layer.Opacity / 100.0);
            }
        }

        public override Window CreateControlWindow()
        {
            return new WindowDepressionsFill
            {
                DataContext = Layer,
                Owner = ParentWindow,
            };
        }


        /// <summary>
        /// Priority-flood fill run on a background worker. Cells are flooded from the lowest
        /// boundary height upward; any interior cell lower than the level reaching it is raised to
        /// that level. Example: a 5 m cell enclosed by 8 m cells with the lowest outlet at 7 m
        /// becomes 7 m. Cells of the result never reached stay at the null value.
        /// </summary>
        private void fillDepressions(RasterStore rasterStoreSurface)
        {
            var data = Layer as DepressionsFillData;

            double[,] gridSurface = rasterStoreSurface.GetGrid();
            int columnCount = rasterStoreSurface.ColumnCount;
            int rowCount = rasterStoreSurface.RowCount;
            double nullValue = rasterStoreSurface.NullValue;
            double pixelSize= rasterStoreSurface.CellWidth;

            //initialize the worker
            var worker = new BackgroundWorker() { WorkerSupportsCancellation = true, WorkerReportsProgress = true };

            ////////////////////////////////////Do the work in the background//////////////////////////////////////////////////////////////////
            worker.DoWork += (s, args) =>
            {
                args.Result = DepressionsFillGrid.FillGrid(gridSurface, columnCount, rowCount, nullValue, worker);
            };
            ////////////////////////////////////The work is completed, do something with the result//////////////////////////////////////////////////////////////////

            worker.RunWorkerCompleted += (s, args) =>
            {
                _worker = null;
                // After the dialog starts closing, the result is dropped so no overlay is added to
                // the map afterwards.
                if (_isClosing)
                {
                    return;
                }

                // The result copies the source's envelope, zone and null value so it lines up cell
                // for cell with the input.
                var rasterstore = new RasterStore(RasterDataTypes.Double, "Filled Depressions")
                {
                    UTMNS = rasterStoreSurface.UTMNS,
                    UTMZone = rasterStoreSurface.UTMZone,
                    ContinuousColorTable = ColorTablesLib.SelectedContinuousColorTable(),
                    Envelope = rasterStoreSurface.Envelope,
                    NullValue = nullValue
                };

                rasterstore.SetGrid((double[,])args.Result);
                data.ResultRasterStore = rasterstore;
                data.ResultBitmap = BitmapHelpers.CreateBitmapUsingContinuousColors<RasterStore>(rasterstore);

                MapControl.AddRasterData(DEPRESSIONSFILL_LAYER_NAME, data.ResultRasterStore.Envelope, data.ResultBitmap);
                MapControl.SetLayerOpacity(DEPRESSIONSFILL_LAYER_NAME, data.Opacity / 100.0);
            };
            ////////////////////////////////////Reporting the progress back to ProgressBar//////////////////////////////////////////////////////////////////

            worker.ProgressChanged += (s, args) =>
            {
            };

            _worker = worker;
            worker.RunWorkerAsync();



        }

        /// <summary>
        /// Called when the window starts closing: marks the editor closing so a late result is
        /// ignored, and asks the running worker to cancel.
        /// </summary>
        public void OnClosing()
        {
            _isClosing = true;
            if (_worker != null)
            {
                _worker.CancelAsync();
            }
            Layer.BusyStatus.ShowBusyIndicator = false;
        }
    }
}
