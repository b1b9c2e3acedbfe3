using System;
using ControlLayerManagement.Models;

namespace ControlGradeDesign.Actions.Layers
{
    /// <summary>
    /// an Action that removes the given layer from a LayerVariablesCollection
    /// </summary>
    public class DeleteLayer : DeleteLayerAt
    {
        private static string[] ARGUMENT_NAMES = { "layers", "layer" };

        /// <summary>
        /// Initializes a new instance of the DeleteLayer Action
        /// </summary>
        /// <param name="layer">The layer to be removed</param>
        /// <exception cref="System.ArgumentNullException"></exception>
        public DeleteLayer(LayerVariablesCollection layersCollection, LayerVariables layer)
            : base(layersCollection, layersCollection?.IndexOf(layer) ?? -1)
        {
            if (layer is null) { throw new ArgumentNullException(nameof(layer)); }

            _Script = FormatScript(ARGUMENT_NAMES, layersCollection, layer);
        }
    }
}
