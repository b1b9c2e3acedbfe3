/*
 * Removes one point from a point overlay by its position, as an undoable action. Execute checks
 * the stored index against the overlay's current items and keeps the removed item; Undo puts that
 * same instance back and makes it the selection.
 */
using System;
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Overlays
{
    /// <summary>
    /// Undoable action that removes the point at an index from a point overlay.
    /// </summary>
    public class DeletePointAt : UndoableAction
    {
        private static readonly string[] ARGUMENT_NAMES = new string[] { "layers", "layer", "index" };
        protected LayerVariablesCollection _layersCollection;
        protected PointOverlay _layer;
        /// <summary>
        /// Fixed at construction, and checked again against Items on every Execute.
        /// </summary>
        protected int _index;
        /// <summary>
        /// Stays null until an Execute with a valid index; Undo uses that to refuse.
        /// </summary>
        protected PointLabel _item;

        public DeletePointAt(LayerVariablesCollection layersCollection, PointOverlay layer, int index)
        {
            if (layersCollection == null)
            {
                throw new ArgumentNullException("layersCollection");
            }
            if (layer == null)
            {
                throw new ArgumentNullException("layer");
            }

            _layersCollection = layersCollection;
            _layer = layer;
            _index = index;
            _Script = FormatScript(ARGUMENT_NAMES, layersCollection, layer, index);
            TargetCollection = _layersCollection;
            TargetItem = _layer;
        }

        public override bool Execute()
        {
            // Any negative index, or any index on an empty overlay, changes nothing and returns
            // false.
            if (_index < 0 || _index >= _layer.Items.Count)
            {
                return false;
            }
            _item = _layer.Items[_index];
            // The result is whatever RemoveItem reports.
            return _layer.RemoveItem(_item);
        }

        public override bool Undo()
        {
            // Without a successful Execute there is nothing to restore. The index is clamped to
            // Count in case the list shrank since then: index 4 with 2 items inserts at 2, the
            // end.
            if (_item == null)
            {
                return false;
            }
            // The same item goes back at its old place.
            _layer.Items.Insert(Math.Min(_index, _layer.Items.Count), _item);
            _layer.SelectedItem = _item;
            return true;
        }
    }
}
