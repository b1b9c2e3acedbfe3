/*
 * Variant of SelectIndividualAt that takes a layer object, resolving it to its index (-1 if the
 * collection is null or lacks the layer) and recording the layer itself in the script and
 * TargetItem.
 */
using ControlLayerManagement.Models;

namespace ControlGradeDesign.Actions.Layers
{
    public class SelectIndividual : SelectIndividualAt
    {
        private static string[] ARGUMENT_NAMES = { "layers", "layer", "selected", "isolated" };

        public SelectIndividual(LayerVariablesCollection layersCollection, LayerVariables layerVariables, bool selected, bool isolated) :
            base(layersCollection, layersCollection?.IndexOf(layerVariables) ?? -1, selected, isolated)
        {
            _Script = FormatScript(ARGUMENT_NAMES, layersCollection, layerVariables, selected, isolated);

            TargetItem = layerVariables;
        }
    }
}
