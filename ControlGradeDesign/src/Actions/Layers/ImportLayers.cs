/*
 * Puts a list of layers into the project, each at the top of the collection matching its type, and
 * Undo removes just the layers it put in. A layer object already present in any of the four
 * collections is skipped. A new object whose Id is already used anywhere in the project first gets
 * a fresh Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ControlGradeDesign.Actions.Layers
{
    using ControlLayerManagement.Models;
    using GradeDesignProjectVariables;
    using ScriptableActions;

    public class ImportLayers : UndoableAction
    {
        /// <summary>
        /// No argument names, so the script records no arguments for this action.
        /// </summary>
        private static string[] ARGUMENT_NAMES = new string[] {  };
        protected List<LayerVariables> _layers;
        protected List<LayerVariables> _insertedLayers = new List<LayerVariables>();
        protected ProjectVariables _projVars;

        public ImportLayers(ProjectVariables projVars, List<LayerVariables> layers)
        {
            if (layers == null)
            {
                throw new ArgumentNullException("layers");
            }

            if (projVars == null)
            {
                throw new ArgumentNullException("projVars");
            }

            _layers = layers;
            _projVars = projVars;
            _Script = FormatScript(ARGUMENT_NAMES);
        }

        public override bool Execute()
        {
            // Cleared so that Undo removes only what this run inserted.
            _insertedLayers.Clear();
            foreach(var layer in _layers)
            {
                // Set before the duplicate check, so skipped layers are activated too, and Undo
                // does not switch them back.
                layer.IsActive = true;
                var layerCollection = GetCollectionForLayer(layer);

                if (!IsDuplicatedLayerObject(layer))
                {
                    // Earlier layers from the same list are already inserted by this point, so a
                    // later layer with the same Id is renumbered as well.
                    if (IsDuplicatedLayerId(layer.Id))
                    {
                        layer.updateNewIdWithoutUpdateObject();
                    }

                    // Inserting each layer at 0 in list order reverses the order. Example:
                    // importing [A, B] of one type gives B, A, then the older layers.
                    layerCollection.Insert(0, layer);
                    _insertedLayers.Add(layer);
                }
            }

            return true;
        }

        public LayerVariablesCollection GetCollectionForLayer(LayerVariables layer)
        {
            // Type tests run in this order, and any layer matching none of them goes to the
            // overlay collection.
            if (layer is ElevationLayerVariables elev)
                return _projVars.ElevationLayers;
            if (layer is BoundaryLayerVariables bound)
                return _projVars.BoundaryLayers;
            if (layer is RegionLayerVariables region)
                return _projVars.RegionLayers;
            
            return _projVars.OverlayLayers;
        }

        public bool IsDuplicatedLayerId(int id)
        {
            if (_projVars.ElevationLayers.FindById(id) != null)
                return true;
            if (_projVars.BoundaryLayers.FindById(id) != null)
                return true;
            if (_projVars.RegionLayers.FindById(id) != null)
                return true;
            if (_projVars.OverlayLayers.FindById(id) != null)
                return true;

            return false;
        }

        public bool IsDuplicatedLayerObject(LayerVariables layer)
        {
            if (_projVars.ElevationLayers.Contains(layer))
                return true;
            if (_projVars.BoundaryLayers.Contains(layer))
                return true;
            if (_projVars.RegionLayers.Contains(layer))
                return true;
            if (_projVars.OverlayLayers.Contains(layer))
                return true;

            return false;
        }

        public override bool Undo()
        {
            // Ids given by updateNewIdWithoutUpdateObject are not changed back.
            foreach (var layer in _insertedLayers)
            {
                var layerCollection = GetCollectionForLayer(layer);
                // Undo removes only the layers that Execute inserted; layers that were already
                // present before the import stay.
                layerCollection.Remove(layer);
            }
            // Cleared so that a second Undo removes nothing more.
            _insertedLayers.Clear();

            return true;
        }
    }
}
