/*
 * Deactivates every selected layer and leaves unselected layers as they are. The active states of
 * all layers are stored in _state first. Returns true only if at least one selected layer was
 * active.
 */
namespace ControlGradeDesign.Actions.Layers
{
    using ControlLayerManagement;
    using ControlLayerManagement.Models;

    public class DeactivateSelected : ActivationAction
    {
        //Constructor                                               
        public DeactivateSelected(LayerVariablesCollection layersCollection)
            : base(layersCollection)
        {
        }

        public override bool Execute()
        {
            // An empty collection returns false before _state is refreshed.
            if (_layersCollection.Count == 0)
            {
                return false;
            }

            _state = Utility.GetActiveStates(_layersCollection);

            bool hasChanged = false;
            foreach (LayerVariables layer in _layersCollection.GetSelected())
            {
                if (layer.IsActive)
                {
                    layer.IsActive = false;
                    hasChanged = true;
                }
            }
            return hasChanged;
        }
    }
}
