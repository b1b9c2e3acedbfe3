/*
 * Merges several line overlays into the first one as an undoable action. Execute passes each later
 * overlay's items to the first through AddItem, records what AddItem returns and each later
 * overlay's collection index, then removes that overlay. Undo removes the recorded items from the
 * first overlay and reinserts the others at their recorded indices, last one first. Both records
 * are cleared at the start of Execute, so a redo records afresh.
 */
using System;
using System.Collections.Generic;
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Overlays
{
    /// <summary>
    /// Undoable action that copies the lines of the other line overlays into the first one and
    /// removes the others from the collection.
    /// </summary>
    public class MergeLines : UndoableAction
    {
        private static readonly string[] ARGUMENT_NAMES = new string[] { "layersCollection", "mergeLayers" };
        protected LayerVariablesCollection _layersCollection;
        protected LineOverlay[] _layers;
        /// <summary>
        /// Holds the values AddItem returned; Undo removes exactly these from the first overlay.
        /// </summary>
        protected List<LineLabel> _addedItems = new List<LineLabel>();
        /// <summary>
        /// Maps a position in _layers to that overlay's collection index just before removal; a
        /// negative index is skipped by Undo.
        /// </summary>
        protected Dictionary<int, int> _stateIndices = new Dictionary<int, int>();

        public MergeLines(LayerVariablesCollection layersCollection, LineOverlay[] layers)
        {
            if (layersCollection == null)
                throw new ArgumentNullException(nameof(layersCollection));
            if (layers == null)
                throw new ArgumentNullException(nameof(layers));

            _layersCollection = layersCollection;
            _layers = layers;
            _Script = FormatScript(ARGUMENT_NAMES, new object[] { layersCollection, layers });
            TargetCollection = _layersCollection;
        }

        public override bool Execute()
        {
            // With fewer than two overlays there is nothing to merge, and nothing changes.
            if (_layers.Length < 2)
                return false;

            // The first entry survives, keeps its place in the collection and receives all items.
            var target = _layers[0];
            TargetItem = target;
            _addedItems.Clear();
            _stateIndices.Clear();
            for (int index = 1; index < _layers.Length; index++)
            {
                foreach (var item in _layers[index].Items)
                {
                    _addedItems.Add(target.AddItem(item));
                }
                // Indices are read after the earlier layers were removed, so Undo can reinsert
                // them in reverse order.
                _stateIndices[index] = _layersCollection.IndexOf(_layers[index]);
                _layersCollection.Remove(_layers[index]);
            }
            return true;
        }

        public override bool Undo()
        {
            // Only the merged-in items are taken out; the first overlay's own items stay.
            foreach (var item in _addedItems)
            {
                _layers[0].RemoveItem(item);
            }
            // Example: collection [T, A, B]. Execute records A at 1, leaving [T, B], then B at 1,
            // leaving [T]. Undo inserts B at 1, giving [T, B], then A at 1, giving [T, A, B].
            for (int index = _layers.Length - 1; index >= 1; index--)
            {
                if (_stateIndices.TryGetValue(index, out int layerIndex) && layerIndex >= 0)
                {
                    _layersCollection.Insert(layerIndex, _layers[index]);
                }
            }
            return true;
        }
    }
}
