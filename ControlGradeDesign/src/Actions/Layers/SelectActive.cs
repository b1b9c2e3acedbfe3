/*
 * Sets each layer's selection to match its active state after recording the prior selection states
 * in _state, and reports whether any layer changed.
 */
namespace ControlGradeDesign.Actions.Layers
{
    using ControlLayerManagement;
    using ControlLayerManagement.Models;

    /// <summary>
    /// Makes every layer's selection match its active state. Returns false on an empty collection.
    /// </summary>
    public class SelectActive : SelectAction
    {
        public SelectActive(LayerVariablesCollection layersCollection)
            : base(layersCollection)
        {
        }

        public override bool Execute()
        {
            // An empty collection returns before _state is captured, so any earlier state stays.
            if (_layers.Count == 0)
            {
                return false;
            }

            // Captured before any change, so it holds the selection as it was.
            _state = Utility.GetSelectionStates(_layers);

            bool hasChanged = false;
            foreach (LayerVariables layer in _layers)
            {
                if (layer.IsSelected != layer.IsActive)
                {
                    layer.IsSelected = layer.IsActive;
                    hasChanged = true;
                }
            }

            // False when every layer's selection already matched its active state.
            return hasChanged;
        }
    }
}
