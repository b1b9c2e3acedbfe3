/*
 * Flips the selection of every layer after saving the prior states for Undo; an empty collection
 * returns false without recording anything.
 */
using ControlLayerManagement;
using ControlLayerManagement.Models;

namespace ControlGradeDesign.Actions.Layers
{
    public class SelectInvert : SelectAction
    {
        public SelectInvert(LayerVariablesCollection layersCollection) : base(layersCollection)
        {
        }

        public override bool Execute()
        {
            if (_layers.Count == 0) { return false; }
            _state = Utility.GetSelectionStates(_layers);
            return _layers.InvertSelection();
        }
    }
}
