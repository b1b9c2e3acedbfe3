/*
 * Imports a shapefile as boundary, region or overlay layers, places them at the top of the layer
 * list and can remove them on undo. The constructor stores the path, UTM zone, layer type and
 * separate-layers flag and records the call as a script. Execute calls the importer that matches
 * the layer type, wraps a single overlay result in a list, then inserts the layers in turn. Undo
 * removes them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel; using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using ControlOverlays;
using ScriptableActions;
using System.Windows;


namespace ControlGradeDesign.Actions.Overlays
{
    public class ImportShapefile : UndoableAction
    {
        protected LayerVariablesCollection _layersCollection;
        protected string _shapeFile;
        protected int _utmZone;
        protected string _utmZoneNs;
        protected LayerType _layerType;
        /// <summary>
        /// Used by the boundary and region imports only; the overlay import ignores it.
        /// </summary>
        protected bool _separateLayers;

        /// <summary>
        /// Layers from the latest import, which Undo removes one by one.
        /// </summary>
        protected List<LayerVariables> _newLayers;

        public ImportShapefile(LayerVariablesCollection layersCollection, int layerType, string path, int utmZone, string utmZoneNs, bool separateLayers)
        {
            if (layersCollection == null)
            {
                throw new ArgumentNullException("layersCollection");
            }
            _layersCollection = layersCollection;
            _shapeFile = path;
            _utmZone = utmZone;
            _utmZoneNs = utmZoneNs;
            // The int is cast to the enum without validation.
            _layerType = (LayerType) layerType;
            _separateLayers = separateLayers;
            _Script = FormatScript(ARGUMENT_NAMES, new object[] { layersCollection, layerType, path, utmZone, utmZoneNs, separateLayers });
            TargetCollection = _layersCollection;
        }

        public override bool Execute()
        {
            // Used only by the Overlay case, which returns one layer instead of a list.
            LayerVariables newLayer;
            switch (_layerType)
            {
                case LayerType.Boundary:
                    // Boundary and region imports return a list and may split into several layers
                    // when separate layers are requested.
                    _newLayers = Import.ImportShapefileAsBoundary(_shapeFile, _utmZone, _utmZoneNs, _separateLayers);
                    break;
                case LayerType.Region:
                    _newLayers = Import.ImportShapefileAsRegion(_shapeFile, _utmZone, _utmZoneNs, _separateLayers);
                    break;
                case LayerType.Overlay:
                    newLayer = Import.ImportShapefileAsOverlay(_shapeFile, _utmZone, _utmZoneNs);
                    // A null overlay result leaves _newLayers unchanged, so a first Execute then
                    // returns false.
                    if (newLayer != null)
                        _newLayers = new List<LayerVariables> { newLayer };
                    break;
            }

            // Empty or missing results insert nothing and report failure.
            if (_newLayers == null || _newLayers.Count == 0)
                return false;
            
            foreach (LayerVariables newlayer in _newLayers)
            {
                newlayer.IsActive = true;
                // Each layer is inserted at index 0, so the last one imported ends up first.
                // Example: [A, B] gives B, A.
                _layersCollection.Insert(0, newlayer);
            }

            // TargetItem is set only for a single-layer import.
            if (_newLayers.Count == 1)
                TargetItem = _newLayers[0];
            return true;
        }

        public override bool Undo()
        {
            if (_newLayers != null)
            {
                foreach (LayerVariables layer in _newLayers)
                {
                    _layersCollection.Remove(layer);
                }
            }
            return true;
        }

        private static string[] ARGUMENT_NAMES = new string[] { "layers", "layertype", "path", "utmZone", "utmZoneNs", "separateLayers" };
    }
}
