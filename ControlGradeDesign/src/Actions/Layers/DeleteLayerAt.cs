/*
 * Undoable action that removes the layer at a fixed index from a layer collection and can put it
 * back. The index is stored at construction but only checked when Execute runs, which also
 * captures the removed layer; Undo reinserts that layer at the same index.
 */
using ControlLayerManagement.Models;
using ScriptableActions;
using System;

namespace ControlGradeDesign.Actions.Layers
{
    /// <summary>
    /// an Action that removes the layer at a given index from a LayerVariablesCollection
    /// </summary>
    public class DeleteLayerAt : UndoableAction
    {
        private static string[] ARGUMENT_NAMES = { "layers", "layerIndex" };

        #region variables
        protected LayerVariablesCollection _layersCollection;
        protected LayerVariables _layer;
        protected int _layerIndex;
        #endregion

        public DeleteLayerAt(LayerVariablesCollection layersCollection, int layerIndex)
        {
            if (layersCollection is null) { throw new ArgumentNullException(nameof(layersCollection)); }

            _layersCollection = layersCollection;
            _layerIndex = layerIndex;
            _Script = FormatScript(ARGUMENT_NAMES, layersCollection, _layerIndex);
            TargetCollection = _layersCollection;
        }

        public override bool Execute()
        {
            // An index outside 0 to Count-1, including -1, removes nothing and returns false; for
            // example index 3 in a three-layer collection fails.
            if (_layerIndex >= 0 && _layerIndex < _layersCollection.Count)
            {
                _layer = _layersCollection[_layerIndex];
                TargetItem = _layer;
                _layersCollection.RemoveAt(_layerIndex);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Undo the Execute() method
        /// </summary>
        /// <returns>true when undo is complete</returns>
        public override bool Undo()
        {
            // Undo needs a layer captured by a successful Execute; with [A, B, C] and index 1, B
            // is removed and later reinserted at index 1.
            if (_layer != null && _layerIndex >= 0)
            {
                _layersCollection.Insert(_layerIndex, _layer);
                return true;
            }
            return false;
        }
    }
}
