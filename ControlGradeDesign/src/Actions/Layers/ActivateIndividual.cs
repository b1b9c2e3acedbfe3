/*
 * Lets a caller name the layer object instead of its list position for the index-based activation
 * action. The position is looked up once, at construction, and Execute is inherited unchanged.
 */
using System;

namespace ControlGradeDesign.Actions.Layers
{
    using ControlLayerManagement.Models;

    public class ActivateIndividual : ActivateIndividualAt
    {
        //Constructor                                                                  
        private static readonly string[] ARGUMENT_NAMES = new string[] { "layers", "layer", "active", "isolated" };

        /// <summary>
        /// When the collection is null, the index becomes -1, which the base Execute treats as out
        /// of range, so nothing changes.
        /// </summary>
        public ActivateIndividual(LayerVariablesCollection layersCollection, LayerVariables layerVariables, bool active, bool isolated) :
            base(layersCollection, layersCollection?.IndexOf(layerVariables) ?? -1, active, isolated)
        {
            // This replaces the script set by the base constructor, so the recorded call names the
            // layer object rather than its index.
            _Script = FormatScript(ARGUMENT_NAMES, layersCollection, layerVariables, active, isolated);
            TargetItem = layerVariables;            
        }
    }
}
