/*
 * Selects every layer in the collection after storing the prior selection states so the base Undo
 * can restore them; an empty collection returns false.
 */
using ControlLayerManagement;
using ControlLayerManagement.Models;

namespace ControlGradeDesign.Actions.Layers
{
    public class SelectAll : SelectAction
    {
        public SelectAll(LayerVariablesCollection layersCollection) : base(layersCollection)
        {
        }

        public override bool Execute()
        {
            if (_layers.Count == 0) { return false; }
            _state = Utility.GetSelectionStates(_layers);
            return _layers.SelectAll();
        }
    }
}
