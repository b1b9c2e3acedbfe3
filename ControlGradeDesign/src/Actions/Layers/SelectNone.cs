/*
 * Clears the selection on all layers after saving their prior states for Undo; an empty collection
 * is left alone and reports false.
 */
using ControlLayerManagement;
using ControlLayerManagement.Models;

namespace ControlGradeDesign.Actions.Layers
{
    public class SelectNone : SelectAction
    {
        public SelectNone(LayerVariablesCollection layersCollection) : base(layersCollection)
        {
        }

        public override bool Execute()
        {
            if (_layers.Count == 0) { return false; }
            _state = Utility.GetSelectionStates(_layers);
            return _layers.ClearSelection();
        }
    }
}
