/*
 * Imports a pctxyz file as overlay layers at the top of the layer list, with undo. The constructor
 * stores the path, UTM zone, CSV type and polyline width and records the call as a script. Execute
 * runs the import only for the Overlay layer type and inserts each resulting layer. Boundary and
 * Region clear the result, so Execute returns false for them. Undo removes the layers from the
 * last Execute.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using ControlLayerManagement.Models;
using ControlOverlays;
using ScriptableActions;


namespace ControlGradeDesign.Actions.Overlays
{
    public class ImportPctxyz : UndoableAction
    {
        protected LayerVariablesCollection _layersCollection;
        protected string _shapeFile;
        protected int _utmZone;
        protected string _utmZoneNs;
        protected LayerType _layerType;
        /// <summary>
        /// CSV type passed through to the importer to describe the file's columns.
        /// </summary>
        private CsvType _csvType;
        protected double _polylineWidth;

        protected List<LayerVariables> _newLayers;

        public ImportPctxyz(LayerVariablesCollection layersCollection, int layerType, string path, int utmZone, string utmZoneNs, CsvType csvType, double polylineWidth)
        {
            if (layersCollection == null)
            {
                throw new ArgumentNullException("layersCollection");
            }
            _layersCollection = layersCollection;
            _shapeFile = path;
            _utmZone = utmZone;
            _utmZoneNs = utmZoneNs;
            // The int is cast to the enum without checking that it names a defined value.
            _layerType = (LayerType)layerType;
            _csvType = csvType;
            _polylineWidth = polylineWidth;
            _Script = FormatScript(ARGUMENT_NAMES, new object[] { layersCollection, layerType, path, utmZone, utmZoneNs, csvType, polylineWidth });
            TargetCollection = _layersCollection;
        }

        public override bool Execute()
        {
            switch (_layerType)
            {
                case LayerType.Boundary:
                    {
                        // No import exists for this type here, so the result is cleared and
                        // Execute reports failure.
                        _newLayers = null;
                        break;
                    }
                case LayerType.Region:
                    {
                        _newLayers = null;
                        break;
                    }
                case LayerType.Overlay:
                    // A width above zero is passed as it is, and anything else as null. Example:
                    // -1 gives null, and 0.5 gives 0.5.
                    _newLayers = Import.ImportPctxyzAsOverlay(_shapeFile, _utmZone, _utmZoneNs, _csvType, _polylineWidth > 0 ? _polylineWidth : (double?)null);
                    break;
            }

            // Nothing imported means nothing is inserted and false is returned.
            if (_newLayers == null || _newLayers.Count == 0)
                return false;
            
            foreach (LayerVariables newlayer in _newLayers)
            {
                newlayer.IsActive = true;
                // Repeated insertion at index 0 leaves the imported layers in reverse order at the
                // top. Example: [A, B] becomes B, A.
                _layersCollection.Insert(0, newlayer);
            }

            // The target item is set only when exactly one layer came back.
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

        public ReadOnlyCollection<LayerVariables> NewLayers
        {
            // Depends on _newLayers having been set by an Execute that produced a list.
            get { return _newLayers.AsReadOnly(); }
        }
        
        private static string[] ARGUMENT_NAMES = new string[] { "layers", "layerType", "path", "utmZone", "utmZoneNs", "csvType", "polylineWidth" };

    }
}
