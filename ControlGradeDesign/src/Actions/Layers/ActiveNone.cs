/*
 * Turns off every layer, first saving each layer's active flag so the inherited Undo can restore
 * it.
 */
namespace ControlGradeDesign.Actions.Layers
{
    using ControlLayerManagement.Models;

    /// <summary>
    /// Deactivates every layer of the collection.
    /// </summary>
    public class ActiveNone : ActivationAction
    {
        public ActiveNone(LayerVariablesCollection layersCollection)
            : base(layersCollection)
        {
        }

        public override bool Execute()
        {
            if (_layersCollection.Count == 0)
            {
                return false;
            }

            // An empty collection returns early and leaves _state null, so Undo then returns
            // false.
            _state = Utility.GetActiveStates(_layersCollection);
            return _layersCollection.DeactivateAll();
        }
    }
}
