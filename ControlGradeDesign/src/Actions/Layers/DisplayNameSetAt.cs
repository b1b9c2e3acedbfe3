/*
 * Renames the layer at a list position and remembers its earlier display name so that Undo can put
 * it back. Execute and Undo both act on whichever layer sits at that index when they run, not on a
 * fixed layer object.
 */
using System;
using System.Linq;

namespace ControlGradeDesign.Actions.Layers
{
    using System.CodeDom.Compiler;
    using ControlLayerManagement.Models;
    using ScriptableActions;

    public class DisplayNameSetAt : UndoableAction
    {
        //Variables
        private static string[] ARGUMENT_NAMES = new string[] { "layers", "layerIndex", "displayName" };
        protected LayerVariablesCollection _layersCollection;
        protected int _layerIndex;
        protected string _displayName;
        protected string _oldDisplayName;

        //Constructor
        public DisplayNameSetAt(LayerVariablesCollection layersCollection, int layerIndex, string displayName)
        {
            _layersCollection = layersCollection;
            _layerIndex = layerIndex;
            _displayName = displayName;
            _Script = FormatScript(ARGUMENT_NAMES, layersCollection, layerIndex, displayName);
            TargetCollection = layersCollection;
        }

        public override bool Execute()
        {
            bool hasChanged = false;
            // A negative index stops at the first test, so a null collection is reached only with
            // a non-negative index.
            if (_layerIndex >= 0 && _layerIndex < _layersCollection.Count)
            {
                var layer = _layersCollection[_layerIndex];
                TargetItem = layer;
                // The earlier name is captured on every in-range Execute, even when it already
                // equals the new name.
                _oldDisplayName = layer.DisplayName;

                if (layer.DisplayName != _displayName)
                {
                    layer.DisplayName = _displayName;
                    hasChanged = true;
                }
            }
            return hasChanged;
        }

        public override bool Undo()
        {
            // Undo returns true even when the index is out of range and nothing is written.
            if(_layerIndex >= 0 && _layerIndex < _layersCollection.Count)
                _layersCollection[_layerIndex].DisplayName = _oldDisplayName;
            return true;
        }
    }
}
