/*
 * Lets a caller name the layer object instead of its position to rename it through the index-based
 * action. The index is looked up at construction, and a null collection gives -1, which Execute
 * treats as out of range.
 */
using System;

namespace ControlGradeDesign.Actions.Layers
{
    using System.CodeDom.Compiler;
    using ControlLayerManagement.Models;

    public class DisplayNameSet : DisplayNameSetAt
    {
        private static string[] ARGUMENT_NAMES = new string[] { "layers", "layer", "displayName" };

        public DisplayNameSet(LayerVariablesCollection layersCollection, LayerVariables layerVariables, string displayName) :
            base(layersCollection, layersCollection?.IndexOf(layerVariables) ?? -1, displayName)
        {
            // This replaces the base script so the recorded call names the layer object.
            _Script = FormatScript(ARGUMENT_NAMES, layersCollection, layerVariables, displayName);
            TargetItem = layerVariables;
        }
    }
}
