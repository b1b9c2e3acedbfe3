/*
 * Imports a multiplane boundary file as boundary, region or overlay layers, undoably. Execute
 * hands the stored UTM zone and hemisphere fields to the importer by reference. Any values the
 * importer writes back replace the stored ones and are used on later runs. The returned layers are
 * activated, inserted at the front of the collection and recorded for Undo.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using ControlOverlays;
using DotSpatial.Projections;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Overlays
{
    public class ImportMultiplaneBoundary : UndoableAction
    {
        private static readonly string[] ARGUMENT_NAMES = new string[] { "layers", "layerType", "path", "utmZone", "utmZoneNs" };
        protected LayerVariablesCollection _layersCollection;
        protected string _shapeFile;
        protected int _utmZone;
        protected string _utmZoneNs;
        protected LayerType _layerType;
        protected bool _separateLayers;

        protected List<LayerVariables> _newLayers;

        public ImportMultiplaneBoundary(LayerVariablesCollection layersCollection, int layerType, string path, int utmZone, string utmZoneNs)
        {
            if (layersCollection == null)
            {
                throw new ArgumentNullException("layersCollection");
            }
            _layersCollection = layersCollection;
            _shapeFile = path;
            _utmZone = utmZone;
            _utmZoneNs = utmZoneNs;
            _layerType = (LayerType)layerType;

            // The script records the UTM values given to the constructor, not any values the
            // importer later writes back to the fields.
            _Script = FormatScript(ARGUMENT_NAMES, layersCollection, layerType, path, utmZone, utmZoneNs);
            TargetCollection = _layersCollection;
        }

        public override bool Execute()
        {
            // Always imports with validity checks on (ignoreGeometryValidity is false), passing
            // the zone fields by ref.
            return importMultiplaneAsBoundary(_shapeFile, ref _utmZone, ref _utmZoneNs, false);
        }

        public override bool Undo()
        {
            if (_newLayers != null)
            {
                foreach (LayerVariables layerVariables in _newLayers)
                {
                    _layersCollection.Remove(layerVariables);
                }
            }
            return true;
        }

        public ReadOnlyCollection<LayerVariables> NewLayers
        {
            // _newLayers is null until an import has run, so read this only after Execute.
            get { return _newLayers.AsReadOnly(); }
        }

        /// <summary>
        /// Chooses the importer by layer type. Boundary and region imports report validity errors
        /// through an out value that this method does not act on, and the overlay importer takes no
        /// validity option.
        /// </summary>
        private bool importMultiplaneAsBoundary(string path, ref int utmZone, ref string utmNs, bool ignoreGeometryValidity)
        {
            GeometryValidityErrors geometryValidityErrors;

            switch (_layerType)
            {
                case LayerType.Boundary:
                    _newLayers = Import.ImportMultiplaneBoundaryAsBoundary(path, ref utmZone, ref utmNs, ignoreGeometryValidity, out geometryValidityErrors);
                    break;

                case LayerType.Region:
                   _newLayers = Import.ImportMultiplaneBoundaryAsRegion(path, ref utmZone, ref utmNs, ignoreGeometryValidity, out geometryValidityErrors);
                    break;

                case LayerType.Overlay:
                    _newLayers = Import.ImportMultiplaneBoundaryAsOverlay(path, ref utmZone, ref utmNs);
                    break;
            }

            // An empty or null result adds nothing and returns false.
            if (_newLayers == null || _newLayers.Count == 0)
            {
                return false;
            }

            foreach (LayerVariables layerVariables in _newLayers)
            {
                layerVariables.IsActive = true;
                // Each layer goes in at index 0, so imported [A, B] leave the collection starting
                // B, A.
                _layersCollection.Insert(0, layerVariables);
            }

            if (_newLayers.Count == 1)
            {
                // Only a single new layer becomes the target item.
                TargetItem = _newLayers[0];
            }
            return true;
        }
    }
}
