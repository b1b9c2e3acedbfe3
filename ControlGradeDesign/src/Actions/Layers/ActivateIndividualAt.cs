/*
 * Turns one layer, chosen by list position, active or inactive. Unless isolated, it first
 * deactivates every other layer in the collection. Before any change, Execute stores the active
 * state of every layer in the inherited _state. Activating a region layer whose geometry fails
 * validation shows a message box with the error and recovery steps, but the layer is still
 * activated.
 */
using System;
using System.Linq;

namespace ControlGradeDesign.Actions.Layers
{
    using CommonLib.HelperCode;
    using ControlGradeDesign.Actions.Overlays;
    using ControlLayerManagement;
    using ControlLayerManagement.Models;
    using System.Windows;

    public class ActivateIndividualAt : ActivationAction
    {
        //Constructor                                                                  
        private static readonly string[] ARGUMENT_NAMES = new string[] { "layers", "layerIndex", "active", "isolated" };
        protected int _layerIndex;
        protected bool _active;
        protected bool _isolated;
        /// <summary>
        /// These recovery steps are added after the validation error text in the message box that
        /// Execute shows for an invalid region.
        /// </summary>
        private readonly string _solutionMessage =
            $"To solve this problem{Environment.NewLine}" +
            $"1. Export the regions to KML and import as separated layers.{Environment.NewLine}" +
            $"2. Disable and enable the imported regions to find the problem.{Environment.NewLine}" +
            $"3. Delete the problematic regions.{Environment.NewLine}" +
            $"4. Select the regions and merge.{Environment.NewLine}" +
            "[Regions - Layer - Merge selected]";

        public ActivateIndividualAt(LayerVariablesCollection layersCollection, int layerIndex, bool active, bool isolated)
            : base(layersCollection)
        {
            _layersCollection = layersCollection;
            _layerIndex = layerIndex;
            _active = active;
            _isolated = isolated;
            _Script = FormatScript(ARGUMENT_NAMES, layersCollection, layerIndex, active, isolated);
        }

        public override bool Execute()
        {
            bool hasChanged = false;
            // An out-of-range index returns false, and _state is not refreshed.
            if (_layerIndex >= 0 && _layerIndex < _layersCollection.Count)
            {

                // The snapshot is taken before both the isolation step and the layer's own change,
                // so it holds every layer's prior state.
                _state = Utility.GetActiveStates(_layersCollection);

                var layer = _layersCollection[_layerIndex];
                TargetItem = layer;

                // Isolated leaves the other layers alone. Otherwise DeactivateAllExcept's result
                // starts hasChanged, so a change to another layer counts even when the target is
                // already in the wanted state.
                if (!_isolated)
                {
                    hasChanged = _layersCollection.DeactivateAllExcept(layer);
                }

                if (layer.IsActive != _active)
                {                                       
                    // Validation runs only when a region is being switched on; deactivation never
                    // validates.
                    if(layer is RegionLayerVariables region && _active)
                    {
                        // Validate the regions
                        GeometryValidityErrors errors = region.IsGeometryValid();
                        if (errors != GeometryValidityErrors.None)
                        {
                            MessageBox.Show($"{ImportKml.getValidationErrorMessage(errors)}{Environment.NewLine}" +
                                $"Please check region data.{Environment.NewLine}{Environment.NewLine}{_solutionMessage}",
                                $"Failed to draw region.");
                        }                        
                    }

                    // This runs even after a validation failure, because the message only warns.
                    // Example: with three layers, index 2, active true and not isolated, layers 0
                    // and 1 are deactivated and layer 2 is activated.
                    layer.IsActive = _active;
                    hasChanged = true;
                }
            }
            return hasChanged;
        }
    }
}
