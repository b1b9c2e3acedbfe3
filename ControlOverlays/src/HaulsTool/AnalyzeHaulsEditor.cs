/*
 * Connects haul-analysis data to the map. It listens for data property changes, reruns the
 * statistics and redraws a preview haul map. It tracks the single preview layer it added, so it
 * can replace that layer, keep it on commit or delete it on cancel. Changes to the difference
 * layer, compaction ratio, stockpile or extent recompute everything, while a new aggregation
 * choice only redraws.
 */
using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using ControlLayerManagement.Commands;
using CommonLib;
using MapLib;
using Mapper;
using Mapper.HelperCode;
using System;
using ControlLayerManagement;

namespace ControlOverlays.HaulsTool
{
    public class AnalyzeHaulsEditor : OverlayEditor
    {
        /// <summary>
        /// Null when the layer is not AnalyzeHaulsData.
        /// </summary>
        private AnalyzeHaulsData _data => Layer as AnalyzeHaulsData;

        public AnalyzeHaulsEditor(Mapper.MapControl mapper, AnalyzeHaulsData layer) : base(mapper,layer)
        {
            layer.PropertyChanged += OnLayerPropertyChanged;
        }

        public override MappingCursorType CreateCursor => MappingCursorType.Default;

        // By default ignore the edit cursor.
        public override MappingCursorType EditCursor => MappingCursorType.Default;

        /// <summary>
        /// Statistics must be recalculated before the map is produced, because ProduceHaulMap draws
        /// the Hauls list that the recalculation sets.
        /// </summary>
        public override void Update()
        {
            _data.CalculateHaulStatistics();
            showPreviewLayer(_data.ProduceHaulMap());
        }

        public override void Clear()
        {
            MapControl.DeleteVectorLayer(MapperLayerNameShapes);
        }

        protected override void OnLayerPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(_data.DifferenceLayer):
                case nameof(_data.CompactionRatio):
                case nameof(_data.StockpileLocation):
                case nameof(_data.SurfaceStatisticsExtent):
                    Update();
                    break;
                // Aggregation only changes how the existing Hauls are drawn, so no recalculation
                // is needed.
                case nameof(AnalyzeHaulsData.AggregationTechnique):
                    showPreviewLayer(_data.ProduceHaulMap());
                    break;
                default:
                    base.OnLayerPropertyChanged(sender, e);
                    break;
            }
        }

        #region Layers that the editor artifacts live on.

        /// <summary>
        /// The preview layer this editor last added, or null when none is shown.
        /// </summary>
        ElevationLayerVariables _currentHaulMap;

        /// <summary>
        /// Show the given haul map in place of the current one.
        /// </summary>
        /// <param name="refreshedHaulMap"></param>
        void showPreviewLayer(ElevationLayerVariables refreshedHaulMap)
        {
            // Under unit tests no map layers are added or removed.
            if (IsInUnitTest)
                return;
            // The old preview is removed first, so this editor has at most one preview on the map.
            // A null map still removes the old one.
            if (_currentHaulMap != null)
                tryDeleteCurrentHaulMap();
            if (refreshedHaulMap != null)
            {
                _currentHaulMap = refreshedHaulMap;
                LayerAddDesignElevation.Execute(Tuple.Create(refreshedHaulMap, refreshedHaulMap, 0, true, (SerializableGridLayer)null), MapControl);
            }
        }

        private void tryDeleteCurrentHaulMap()
        {
            if (_currentHaulMap != null)
            {
                // The preview is looked up in the data's ElevationLayers. If it is no longer
                // there, only the reference is dropped.
                var i = _data.ElevationLayers.IndexOf(_currentHaulMap);
                if (i != -1)
                    LayerDelete.Execute(Tuple.Create(_data.ElevationLayers, i), MapControl);
                _currentHaulMap = null;
            }
        }

        public void OnCommit()
        {
            // With output on, the preview is kept by clearing its temporary flag. With output off,
            // it is deleted.
            if (_data.OutputHaulLayer)
            {
                if (_currentHaulMap != null)
                    _currentHaulMap.IsTemporaryLayer = false;
            }
            else
                tryDeleteCurrentHaulMap();
        }
        public void OnCancel()
        {
            tryDeleteCurrentHaulMap();
        }

        #endregion Layers that the editor artifacts live on.

        public override System.Windows.Window CreateControlWindow()
        {
            return new WindowAnalyzeHauls()
            {
                DataContext = _data,
                Data = _data,
                Owner = ParentWindow
            };
        }
    }
}
