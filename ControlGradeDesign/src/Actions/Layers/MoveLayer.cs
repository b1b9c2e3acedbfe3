/*
 * Undoable action that moves a layer to a new position in its collection. Execute looks up the
 * layer's current index, stores it and moves the layer; Undo looks up where the layer is now
 * rather than assuming the requested position, and moves it back to the stored index.
 */
using System;
using ControlLayerManagement.Models;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Layers
{
    public class MoveLayer : UndoableAction
    {
        private static readonly string[] ARGUMENT_NAMES = new[] { "layers", "layer", "position" };

        protected LayerVariablesCollection _layersCollection;
        private readonly LayerVariables _layer;
        protected int _newPosition;
        protected int _oldPosition;

        public MoveLayer(LayerVariablesCollection layersCollection, LayerVariables layer, int newPosition)
        {
            if (layersCollection is null) { throw new ArgumentNullException(nameof(layersCollection)); }
            _layersCollection = layersCollection;
            _layer = layer;
            _newPosition = newPosition;
            _Script = FormatScript(ARGUMENT_NAMES, layersCollection, layer, newPosition);
            TargetCollection = _layersCollection;
            TargetItem = _layer;
        }

        public override bool Execute()
        {
            _oldPosition = _layersCollection.IndexOf(_layer);
            // A layer not found in the collection gives -1, and nothing is moved.
            if (_oldPosition >= 0)
            {
                _layersCollection.Move(_oldPosition, _newPosition);
                return true;
            }

            return false;
        }

        public override bool Undo()
        {
            var pp = _layersCollection.IndexOf(_layer);
            if (pp >= 0)
            {
                _layersCollection.Move(pp, _oldPosition);
                return true;
            }
            return false;
        }
    }
}
