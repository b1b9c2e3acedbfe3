/*
 * Removes several layers given by their original list positions and puts them back in Undo.
 * Execute walks the sorted indices, shifts each one down by the number of layers already removed,
 * and stores each removed layer with the index it was removed at, both keyed by its original
 * index. Undo walks the indices backwards and reinserts at those stored indices.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ControlGradeDesign.Actions.Layers
{
    using ControlLayerManagement.Models;
    using ScriptableActions;

    public class DeleteLayersAt : UndoableAction
    {
        //Variables
        private static string[] ARGUMENT_NAMES = new string[] { "layers", "layerIndices" };
        protected LayerVariablesCollection _layersCollection;
        protected int[] _layersToDelete;
        protected Dictionary<int, LayerVariables> _stateLayers = new Dictionary<int, LayerVariables>();
        protected Dictionary<int, int> _stateIndices = new Dictionary<int, int>();

        //Constructor
        public DeleteLayersAt(LayerVariablesCollection layersCollection, int[] layerIndices)
        {
            if (layersCollection == null)
            {
                throw new ArgumentNullException("layersCollection");
            }

            // Sorts the caller's array in place. The offset arithmetic in Execute depends on
            // ascending order, and a null array throws here.
            Array.Sort(layerIndices);
            
            _layersCollection = layersCollection;
            _layersToDelete = layerIndices;
            _Script = FormatScript(ARGUMENT_NAMES, layersCollection, layerIndices);
            TargetCollection = _layersCollection;
        }

        /// <summary>
        /// Execute this action.
        /// </summary>
        /// <returns><b>true</b> if the data has changed.</returns>
        public override bool Execute()
        {
            _stateLayers.Clear();
            _stateIndices.Clear();
            int offset = 0;
            int listsIndex;

            foreach (int id in _layersToDelete)
            {
                // Example: with indices {1, 3} and list A,B,C,D,E, index 1 removes B, leaving
                // A,C,D,E. Then 3 - 1 = 2 removes D. The stored entries are 1 → B at 1 and 3 → D
                // at 2.
                listsIndex = id - offset;

                // An out-of-range index is skipped without raising the offset, so later indices
                // are not shifted for it.
                if (listsIndex >= 0 && listsIndex < _layersCollection.Count)
                {
                    var layer = _layersCollection[listsIndex];
                    _stateLayers.Add(id, layer);
                    _stateIndices.Add(id, listsIndex);
                    _layersCollection.RemoveAt(listsIndex);
                    offset++;
                }                
            }

            // True only if at least one layer was removed.
            return offset > 0;
        }

        public override bool Undo()
        {            
            // An empty index array returns false, but if every index was out of range, Undo still
            // returns true.
            if (_layersToDelete.Length == 0)
            {
                return false;
            }

            // Reinserting in reverse order restores each layer to its own list index. An index
            // that was out of range has no state, and is skipped.
            for(int i = _layersToDelete.Length - 1; i >= 0; i--)
            {
                int id = _layersToDelete[i];

                LayerVariables layer;
                if (!_stateLayers.TryGetValue(id, out layer))
                {
                    continue;
                }
                int index = _stateIndices[id];

                // Continuing the example: D goes back at 2, giving A,C,D,E, and then B at 1,
                // giving A,B,C,D,E.
                _layersCollection.Insert(index, layer);
            }

            return true;
        }
    }
}
