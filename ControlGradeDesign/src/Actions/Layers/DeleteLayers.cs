/*
 * Undoable action that removes several given layers from one collection in a single step. Execute
 * looks up each layer's index just before removing it and stores that index per layer; Undo walks
 * the list backwards and reinserts each layer at its stored index, which rebuilds the original
 * order because each index was taken after the earlier removals.
 */
using System;
using System.Collections.Generic;
using ControlLayerManagement.Models;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Layers
{
    /// <summary>
    /// an Action that removes multiple layers from a LayerVariablesCollection
    /// </summary>
    public class DeleteLayers : UndoableAction
    {
        private static string[] ARGUMENT_NAMES = { "layers", "layersToDelete" };
        protected LayerVariablesCollection _layersCollection;
        protected LayerVariables[] _layersToDelete;
        /// <summary>
        /// Maps each requested layer to its index at removal time, or -1 when it was not in the
        /// collection; a layer listed twice makes Dictionary.Add throw.
        /// </summary>
        protected Dictionary<LayerVariables, int> _state = new Dictionary<LayerVariables, int>();

        /// <summary>
        /// Initializes a new instance of the DeleteLayers Action
        /// </summary>
        /// <param name="layersToDelete">The layers to be removed</param>
        /// <exception cref="System.ArgumentNullException"></exception>
        public DeleteLayers(LayerVariablesCollection layersCollection, LayerVariables[] layersToDelete)
        {
            if (layersCollection is null) { throw new ArgumentNullException(nameof(layersCollection)); }
            if (layersToDelete is null) { throw new ArgumentNullException(nameof(layersToDelete)); }

            _layersCollection = layersCollection;
            _layersToDelete = layersToDelete;
            _Script = FormatScript(ARGUMENT_NAMES, layersCollection, layersToDelete);
            TargetCollection = _layersCollection;
        }

        public override bool Execute()
        {
            _state.Clear();
            bool removed = false;
            foreach (var layer in _layersToDelete)
            {
                var index = _layersCollection.IndexOf(layer);
                _state.Add(layer, index);

                if (index >= 0)
                {
                    _layersCollection.RemoveAt(index);
                    removed = true;
                }
            }
            // True only when at least one listed layer was actually found and removed.
            return removed;
        }

        /// <summary>
        /// Undo the Execute() method
        /// </summary>
        /// <returns>true when undo is complete</returns>
        public override bool Undo()
        {
            if (_layersToDelete.Length == 0) { return false; }

            // Example: deleting [A, C] from [A, B, C] stores A at 0 and C at 1; in reverse, C goes
            // back to 1 and then A to 0, giving [A, B, C] again.
            for (int i = _layersToDelete.Length - 1; i >= 0; i--)
            {
                var layer = _layersToDelete[i];
                var index = _state[layer];
                if (index >= 0)
                {
                    _layersCollection.Insert(index, layer);
                }
            }
            return true;
        }
    }
}
