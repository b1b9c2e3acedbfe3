/*
 * Makes selection follow inactivity: each inactive layer becomes selected and each active layer is
 * deselected. All selection states are stored in _state first.
 */
namespace ControlGradeDesign.Actions.Layers
{
    using ControlLayerManagement;
    using ControlLayerManagement.Models;

    public class SelectInactive : SelectAction
    {
        public SelectInactive(LayerVariablesCollection layersCollection)
            : base(layersCollection)
        {
        }

        public override bool Execute()
        {
            if (_layers.Count == 0)
            {
                return false;
            }

            _state = Utility.GetSelectionStates(_layers);

            bool hasChanged = false;
            foreach (LayerVariables layer in _layers)
            {
                // Equal flags are the wrong pair. Example: an active, selected layer gets
                // IsSelected false, while an active, unselected layer is already right and is
                // skipped.
                if (layer.IsSelected == layer.IsActive)
                {
                    layer.IsSelected = !layer.IsActive;
                    hasChanged = true;
                }
            }

            return hasChanged;
        }
    }
}
