/*
 * Wraps the insertion of an existing layer into a layer collection as an undoable, scriptable
 * action. The constructor stores the collection, layer and position, and builds the script text
 * from the argument names; Execute and Undo then add and remove that one instance.
 */
using System;
using ControlLayerManagement.Models;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Overlays
{
    /// <summary>
    /// Undoable action that inserts a ready-made layer into a collection, at the end unless an
    /// index is given.
    /// </summary>
    public class AddLayer : UndoableAction
    {
        /// <summary>
        /// Names handed to FormatScript, in the same order as the values passed after them.
        /// </summary>
        private static readonly string[] ARGUMENT_NAMES = new string[] { "layers", "layer", "index" };
        protected LayerVariablesCollection _layersCollection;
        protected LayerVariables _layer;
        /// <summary>
        /// A negative value, or one above the collection's count, means append (see Execute).
        /// </summary>
        protected int _index;

        public AddLayer(LayerVariablesCollection layersCollection, LayerVariables layer, int index = -1)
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
            // A layer already in the collection is not added a second time, and false reports that
            // nothing changed.
            if (_layersCollection.Contains(_layer))
            {
                return false;
            }
            // Count itself is a valid insert position. With 3 layers, index 3 inserts at the end,
            // while index 5 or the default -1 falls to Add, also the end.
            if (_index >= 0 && _index <= _layersCollection.Count)
            {
                _layersCollection.Insert(_index, _layer);
            }
            else
            {
                _layersCollection.Add(_layer);
            }
            return true;
        }

        public override bool Undo()
        {
            // Removes by reference and passes on Remove's result.
            return _layersCollection.Remove(_layer);
        }
    }
}
