/*
 * Copies the linework of an existing layer into a new polyline overlay, which is inserted at the
 * top of the layer list, with undo. The source is chosen by its position in the collection at
 * execution time, not by reference. Execute returns false when the index is out of range or the
 * layer offers no linework, and Undo removes the inserted polyline if there is one.
 */
using System;
using System.Linq;
using System.Windows;
using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using MapLib;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Overlays
{
    /// <summary>
    /// Creates a new PolylineOverlay from an ExportAsLinework layer
    /// </summary>
    public class CreatePolylineFromOverlay : UndoableAction
    {
        protected LayerVariablesCollection _layersCollection;
        /// <summary>
        /// Read when Execute runs, so inserting or removing layers in between changes which layer
        /// is used.
        /// </summary>
        protected int _layerIndex;
        protected string _displayName;
        protected LayerVariables _newLayer;

        public CreatePolylineFromOverlay(LayerVariablesCollection layersCollection, int layerIndex, string displayName)
        {
            if (layersCollection == null)
            {
                throw new ArgumentNullException(nameof(layersCollection));
            }

            _layersCollection = layersCollection;
            _layerIndex = layerIndex;
            _displayName = displayName;
            _Script = FormatScript(ARGUMENT_NAMES, new object[] { layersCollection, layerIndex, displayName });
            TargetCollection = _layersCollection;
        }

        public override bool Execute()
        {
            // Example: with 3 layers, valid indexes are 0 to 2, so an index of 3 or -1 returns
            // false without changes.
            if (_layerIndex < 0 || _layerIndex >= _layersCollection.Count)
                return false;

            // The as cast gives null for layers without linework export, and the pattern test
            // below is false for null. The source must therefore implement both interfaces.
            var exporter = _layersCollection[_layerIndex] as IExportAsLinework;
            
            if (exporter is IGeometryLayer geometryLayer)
            {
                var lineworkPaths = exporter?.ExportAsLinework();

                if (lineworkPaths != null)
                {
                    var newPolylineOverlay = new PolylineOverlay(
                        lineworkPaths.Select(l => l.Path.Select(p => p.ToPoint()).ToList()).ToList())
                    {
                        ShowAngles = false,
                        ShowDistances = false,
                        UtmZone = geometryLayer.UtmZone,
                        UtmNs = geometryLayer.UtmNs
                    };


                    _newLayer = newPolylineOverlay;
                }
            }

            // Reached when the source layer exports no linework or lacks either interface.
            if (_newLayer == null)
                return false;

            _newLayer.DisplayName = _displayName;
            _newLayer.IsActive = true;
            // Index 0 puts the new polyline above every existing layer.
            _layersCollection.Insert(0, _newLayer);
            return true;
        }

        public override bool Undo()
        {
            if (_newLayer != null)
                _layersCollection.Remove(_newLayer);

            return true;
        }

        private static readonly string[] ARGUMENT_NAMES = new string[] {"layers", "layerIndex", "displayName"};
    }
}
