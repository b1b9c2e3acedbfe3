/*
 * Imports multiplane benchmarks from a file as overlay layers in one undoable step. Execute calls
 * the benchmark importer only for the Overlay layer type. It activates each returned layer,
 * inserts it at the front of the collection and keeps the list, which Undo walks to remove those
 * layers.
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
    public class ImportMultiplaneBenchmarks : UndoableAction
    {
        private static string[] ARGUMENT_NAMES = new string[] { "layers", "layerType", "path", "utmZone", "utmZoneNs" };
        protected LayerVariablesCollection _layersCollection;
        protected string _filePath;
        protected int _utmZone;
        protected string _utmZoneNs;
        protected LayerType _layerType;

        protected List<LayerVariables> _newLayers;

        /// <summary>
        /// layerType is an integer cast to LayerType; the integer itself, not the enum, is written
        /// to the script.
        /// </summary>
        public ImportMultiplaneBenchmarks(LayerVariablesCollection layersCollection, int layerType, string path, int utmZone, string utmZoneNs)
        {
            if (layersCollection == null)
            {
                throw new ArgumentNullException("layersCollection");
            }
            _layersCollection = layersCollection;
            _filePath = path;
            _utmZone = utmZone;
            _utmZoneNs = utmZoneNs;
            _layerType = (LayerType)layerType;

            _Script = FormatScript(ARGUMENT_NAMES, layersCollection, layerType, path, utmZone, utmZoneNs);
            TargetCollection = _layersCollection;
        }

        public override bool Execute()
        {
            switch (_layerType)
            {
                // Boundary and Region produce no layers here, so Execute returns false for them.
                case LayerType.Boundary:
                    _newLayers = null;
                    break;

                case LayerType.Region:
                    _newLayers = null;
                    break;

                case LayerType.Overlay:
                    _newLayers = Import.ImportMultiplaneBenchmarksAsOverlay(_filePath, _utmZone, _utmZoneNs);
                    break;
            }

            // A null or empty import adds nothing and reports failure.
            if (_newLayers == null || _newLayers.Count == 0)
            {
                return false;
            }

            foreach (LayerVariables layerVariables in _newLayers)
            {
                layerVariables.IsActive = true;
                // Insertion at index 0 reverses order: benchmarks returned as [A, B] appear as B,
                // A at the top.
                _layersCollection.Insert(0, layerVariables);
            }

            if (_newLayers.Count == 1)
            {
                // TargetItem is updated only when exactly one layer was imported.
                TargetItem = _newLayers[0];
            }
            return true;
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

        /// <summary>
        /// _newLayers is null before the first Execute, so read this only after a successful
        /// import.
        /// </summary>
        public ReadOnlyCollection<LayerVariables> NewLayers
        {
            get { return _newLayers.AsReadOnly(); }
        }
    }
}
