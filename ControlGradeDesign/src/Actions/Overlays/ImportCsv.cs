/*
 * Imports a CSV file into new overlay layers added at the top of the layer list, with undo. The
 * constructor stores the path, UTM zone, CSV type, polyline width and an optional list of points,
 * and records the call as a script. Execute imports only for the Overlay layer type, and Boundary
 * or Region yield no layers, so it returns false for them. Undo removes every layer the last
 * Execute created.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using ControlOverlays;
using ScriptableActions;


namespace ControlGradeDesign.Actions.Overlays
{
    public class ImportCsv : UndoableAction
    {
        protected LayerVariablesCollection _layersCollection;
        protected string _shapeFile;
        protected int _utmZone;
        protected string _utmZoneNs;
        protected LayerType _layerType;
        private readonly CsvType _csvType;
        protected double _polylineWidth;

        protected List<LayerVariables> _newLayers;
        /// <summary>
        /// Optional point list handed to the importer with the file; null when the caller does not
        /// pass one.
        /// </summary>
        protected List<XYZPoint> _points;

        public ImportCsv(LayerVariablesCollection layersCollection, int layerType, string path, int utmZone, string utmZoneNs, CsvType csvType, double polylineWidth, List<XYZPoint> pointList = null)
        {
            if (layersCollection == null)
            {
                throw new ArgumentNullException("layersCollection");
            }
            _layersCollection = layersCollection;
            _shapeFile = path;
            _utmZone = utmZone;
            _utmZoneNs = utmZoneNs;
            // The int is cast to the enum without range checks.
            _layerType = (LayerType)layerType;
            _csvType = csvType;
            _polylineWidth = polylineWidth;
            _points = pointList;
            // The recorded script lists every constructor argument except the optional point list.
            _Script = FormatScript(ARGUMENT_NAMES, new object[] { layersCollection, layerType, path, utmZone, utmZoneNs, csvType, polylineWidth });
            TargetCollection = _layersCollection;
        }

        public override bool Execute()
        {
            switch (_layerType)
            {
                case LayerType.Boundary:
                {
                    _newLayers = null;
                    break;
                }
                case LayerType.Region:
                {
                    _newLayers = null;
                    break;
                }
                case LayerType.Overlay:
                    // A width of zero or less is passed as null. Example: 0 gives null, and 2.5 is
                    // passed as 2.5.
                    _newLayers = Import.ImportCsvAsOverlay(_shapeFile, _utmZone, _utmZoneNs, _csvType, _polylineWidth > 0 ? _polylineWidth : (double?)null, _points);
                    break;
            }

            // No import result, or an empty one, leaves the collection unchanged and reports
            // failure.
            if (_newLayers == null || _newLayers.Count == 0)
                return false;
            
            foreach (LayerVariables newlayer in _newLayers)
            {
                newlayer.IsActive = true;
                // Each layer goes to index 0 in turn, so the order is reversed. Example: imported
                // [A, B] leaves B first, then A.
                _layersCollection.Insert(0, newlayer);
            }

            // A target item is set only when exactly one layer was imported.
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
            // AsReadOnly needs the list, so this should be read only after a successful Execute.
            get { return _newLayers.AsReadOnly(); }
        }
        
        private static readonly string[] ARGUMENT_NAMES = new string[] { "layers", "layerType", "path", "utmZone", "utmZoneNs", "csvType", "polylineWidth" };

    }
}
