/*
 * Imports section lines from a field-level XML file as overlay layers, undoably. Execute runs the
 * importer only when the layer type is Overlay. It activates each returned layer, inserts it at
 * the front of the collection and records the layers so Undo can remove them.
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
    public class ImportFieldLevelXmlSectionLines : UndoableAction
    {
        private static string[] ARGUMENT_NAMES = new string[] { "layers", "layerType", "path", "utmZone", "utmZoneNs" };
        protected LayerVariablesCollection _layersCollection;
        protected string _filePath;
        protected int _utmZone;
        protected string _utmZoneNs;
        protected LayerType _layerType;

        protected List<LayerVariables> _newLayers;

        /// <summary>
        /// Null until Execute has run the overlay import, so read this only after a successful
        /// Execute.
        /// </summary>
        public ReadOnlyCollection<LayerVariables> NewLayers
        {
            get { return _newLayers.AsReadOnly(); }
        }

        /// <summary>
        /// layerType arrives as an integer and is cast to LayerType as given; that same integer is
        /// what goes into the script.
        /// </summary>
        public ImportFieldLevelXmlSectionLines(LayerVariablesCollection layersCollection, int layerType, string path, int utmZone, string utmZoneNs)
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
                // Boundary and Region set the result to null, so for those types Execute returns
                // false and adds nothing.
                case LayerType.Boundary:
                    _newLayers = null;
                    break;

                case LayerType.Region:
                    _newLayers = null;
                    break;

                case LayerType.Overlay:
                    _newLayers = Import.ImportFieldLevelXmlSectionLinesAsOverlay(_filePath, _utmZone, _utmZoneNs);
                    break;
            }

            if (_newLayers == null || _newLayers.Count == 0)
            {
                return false;
            }

            foreach (LayerVariables layerVariables in _newLayers)
            {
                layerVariables.IsActive = true;
                // Inserting each layer at index 0 reverses their order: imported [A, B] end up as
                // B, A at the front.
                _layersCollection.Insert(0, layerVariables);
            }

            if (_newLayers.Count == 1)
            {
                // A single new layer becomes the target item; with several, TargetItem is left
                // unchanged.
                TargetItem = _newLayers[0];
            }
            return true;
        }

        public override bool Undo()
        {
            if (_newLayers != null)
            {
                // Removes only the layers recorded by the last Execute.
                foreach (LayerVariables layerVariables in _newLayers)
                {
                    _layersCollection.Remove(layerVariables);
                }
            }
            return true;
        }
    }
}
