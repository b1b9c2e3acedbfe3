/*
 * Moves a layer between list positions with the collection's Move and moves it back in Undo. Equal
 * positions count as success with no change, and an out-of-range source position returns false.
 */
using System;
using System.Linq;

namespace ControlGradeDesign.Actions.Layers
{
    using ControlLayerManagement.Models;
    using ScriptableActions;

    public class MoveLayerAt : UndoableAction
    {
        //Variables
        private static readonly string[] ARGUMENT_NAMES = new string[] { "layers", "layerIndex", "position" };
        protected LayerVariablesCollection _layersCollection;
        private LayerVariables _layer;
        protected int _newPosition;
        protected int _oldPosition;

        //Constructor
        public MoveLayerAt(LayerVariablesCollection layersCollection, int layerIndex, int newPosition)
        {
            if (layersCollection == null)
            {
                throw new ArgumentNullException("layersCollection");
            }

            _layersCollection = layersCollection;
            _oldPosition = layerIndex;
            _newPosition = newPosition;
            _Script = FormatScript(ARGUMENT_NAMES, layersCollection, layerIndex, newPosition);
            TargetCollection = _layersCollection;
        }

        public override bool Execute()
        {
            if (_oldPosition == _newPosition)
            {
                // This returns true even though nothing moves.
                return true; 
            }

            if (_oldPosition >= 0 && _oldPosition < _layersCollection.Count)
            {
                _layer = _layersCollection[_oldPosition];
                TargetItem = _layer;
                // The new position is not range-checked here, so its handling is left to Move.
                _layersCollection.Move(_oldPosition, _newPosition);
                return true;
            }
            
            return false;
        }

        public override bool Undo()
        {
            // Undo swaps the two positions. Example: after Move(2, 0) the layer sits at 0, and
            // Move(0, 2) returns it to 2. This also runs when Execute returned false.
            _layersCollection.Move(_newPosition, _oldPosition);
            return true;
        }
    }
}
