/*
 * Applies a source elevation layer to the layer collection in one of three ways and reverses it in
 * Undo. With no target, the source is inserted at the top and activated. With a target, the
 * operation code picks the way: Add gives the target the source grid, Update merges the source
 * grid into the target, and any other code clears the source from the target and deletes the
 * target when Clear returns true. The target's earlier grid is saved for Undo, unless SetUndoData
 * supplied it first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ControlGradeDesign.Actions.Layers
{
    using MapLib;
    using ControlLayerManagement.Models;
    using ScriptableActions;

    public class AddDesignElevationLayer : UndoableAction
    {
        //Variables
        protected LayerVariablesCollection _layersCollection;
        protected ElevationLayerVariables _targetLayer;
        protected ElevationLayerVariables _sourceLayer;
        protected SerializableGridLayer _sourceLayerGrid;
        protected int _operation;
        private SerializableGridLayer _targetLayerState;
        private bool _targetLayerWasInserted;
        private bool _targetLayerWasDeleted;
        private int _targetIndex;

        //Constructor
        public AddDesignElevationLayer(LayerVariablesCollection layersCollection, ElevationLayerVariables sourceLayer, ElevationLayerVariables targetLayer, int operation)
        {
            if (layersCollection == null)
            {
                throw new ArgumentNullException("layersCollection");
            }

            if (sourceLayer == null)
            {
                throw new ArgumentNullException("filenames");
            }

            _layersCollection = layersCollection;
            // A null target selects the path that inserts the source layer itself.
            _targetLayer = targetLayer;
            _sourceLayer = sourceLayer;
            _operation = operation;

            _Script = FormatScript(ARGUMENT_NAMES, layersCollection, -1, -1);
            TargetCollection = _layersCollection;
            TargetItem = _targetLayer;
        }

        private static readonly string[] ARGUMENT_NAMES = new string[] { "layers", "designLayer", "targetLayer", "merge" };

        /// <summary>
        /// Execute this action.
        /// </summary>
        /// <returns><b>true</b> if the data has changed.</returns>
        public override bool Execute()
        {
            // This is reset on each run so that Undo removes the target only when this run
            // inserted it.
            _targetLayerWasInserted = false;
            if (_targetLayer == null)
            {
                _layersCollection.Insert(0, _sourceLayer);
                _sourceLayer.IsActive = true;
            }
            else
            {
                // The source grid is captured on the first Execute only, and a repeated Execute
                // reuses the cached grid.
                if (_sourceLayerGrid == null)
                {
                    _sourceLayerGrid = _sourceLayer.GridLayer;
                }

                // When SetUndoData has already given the earlier grid, it is kept rather than
                // overwritten by the current state.
                if (!UndoDataSet)
                {
                    _targetLayerState = _targetLayer.GetGridState();
                }

                if (_operation == (int)ElevationLayerVariables.ElevationOperations.Add)
                {
                    // The target takes the cached grid object. The cache is then replaced with a
                    // fresh GetGridState of the source, so a later Execute assigns that new state,
                    // not the object the target now holds.
                    _targetLayer.GridLayer = _sourceLayerGrid;
                    _sourceLayerGrid = _sourceLayer.GetGridState();
                }
                else if (_operation == (int)ElevationLayerVariables.ElevationOperations.Update)
                {
                    _targetLayer.Merge(_sourceLayerGrid);
                }
                else
                {
                    // When Clear returns true, the target's index is saved before removal so that
                    // Undo can put it back in place. The early return skips the insert-if-missing
                    // step below.
                    if (_targetLayer.Clear(_sourceLayer))
                    {
                        _targetIndex = _layersCollection.IndexOf(_targetLayer);
                        _layersCollection.Remove(_targetLayer);
                        _targetLayerWasDeleted = true;
                    }
                    return true;
                }

                // For Add or Update, a target not yet in the collection goes to the top. The flag
                // tells Undo to remove it instead of restoring its grid.
                if (!_layersCollection.Contains(_targetLayer))
                {
                    _layersCollection.Insert(0, _targetLayer);
                    _targetLayerWasInserted = true;
                }
            }

            return true;
        }

        public override bool Undo()
        {
            if (_sourceLayer == null)
            {
                return false;
            }

            // With no target, Undo only removes the source layer that Execute inserted.
            if (_targetLayer == null)
            {
                _layersCollection.Remove(_sourceLayer);
            }
            else
            {
                if (_targetLayerWasInserted)
                {
                    _layersCollection.Remove(_targetLayer);
                }
                else
                {
                    // The saved grid is put back before any reinsertion, so a deleted target
                    // returns with its earlier contents.
                    _targetLayer.GridLayer = _targetLayerState;

                    if (_targetLayerWasDeleted && _targetIndex >= 0)
                    {
                        _layersCollection.Insert(_targetIndex, _targetLayer);
                    }
                }
            }

            return true;
        }

        public override void SetUndoData(object data)
        {
            // Only a SerializableGridLayer is taken; any other data is ignored, and UndoDataSet
            // stays as it was.
            if (data is SerializableGridLayer grid)
            {
                _targetLayerState = grid;
                UndoDataSet = true;
            }
        }
    }
}
