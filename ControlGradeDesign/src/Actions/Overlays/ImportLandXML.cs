/*
 * Imports incidental data from a LandXML file as new layers, using a LandXML surfaces reader, as
 * an undoable action. Only the Boundary layer type runs the reader. The layers it returns are
 * activated, inserted at the front of the collection and recorded so Undo can remove them.
 */
using System;
using System.Collections.Generic;
using ControlLayerManagement.Models;
using DotSpatial.Projections;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Overlays
{
    public class ImportLandXml : UndoableAction
    {
        private static string[] ARGUMENT_NAMES = new string[] { "layers", "layertype", "path", "projectionInfo", "separateLayers" };
        protected LayerVariablesCollection _layersCollection;
        protected string _path;
        protected ProjectionInfo _pi;
        protected LayerType _layerType;
        protected HelperCode.LandXmlSurfacesReader _landReader;
        protected List<LayerVariables> _newLayers;
        /// <summary>
        /// Passed to the reader on each import. It defaults to 2.0 and is not among the script
        /// arguments.
        /// </summary>
        protected double _pixelSize;

        public ImportLandXml(LayerVariablesCollection layersCollection, int layerType, string path, ProjectionInfo pi, double pixelSize = 2.0)
        {
            if (layersCollection == null)
            {
                throw new ArgumentNullException("layersCollection");
            }

            // One reader is created per action and reused by every Execute.
            _landReader = new HelperCode.LandXmlSurfacesReader();

            _layersCollection = layersCollection;
            _layerType = (LayerType)layerType;
            _path = path;
            _pi = pi;
            _pixelSize = pixelSize;

            _Script = FormatScript(ARGUMENT_NAMES, layersCollection, layerType, path, pi);
            TargetCollection = _layersCollection;
        }


        public override bool Execute()
        {
            // For any other layer type _newLayers is never assigned, so it stays null and Execute
            // returns false. A repeated Boundary Execute reruns the reader and replaces the
            // recorded list.
            if (_layerType == LayerType.Boundary) //checking for incidental data
            {
                _newLayers = _landReader.produceIndidentals(_path, _pi, _pixelSize);
            }

            if (_newLayers == null || _newLayers.Count == 0)
            {
                return false;
            }

            foreach (LayerVariables layerVariables in _newLayers)
            {
                layerVariables.IsActive = true;
                // Because each layer goes in at index 0, the last returned layer ends up first.
                _layersCollection.Insert(0, layerVariables);
            }

            if (_newLayers.Count == 1)
            {
                TargetItem = _newLayers[0];
            }
            return true;
        }


        public override bool Undo()
        {
            if (_newLayers != null)
            {
                // Removes only the layers from the most recent Execute.
                foreach (LayerVariables layerVariables in _newLayers)
                {
                    _layersCollection.Remove(layerVariables);
                }
            }
            return true;
        }
    }
}
