/*
 * Sets one opacity on every layer in the collection and puts back each layer's earlier opacity in
 * Undo. Undo always returns true.
 */
using System;
using System.Collections.Generic;

namespace ControlGradeDesign.Actions.Layers
{
    using ScriptableActions;
    using ControlLayerManagement;
    using ControlLayerManagement.Models;

    public class VisibilitySetAll : UndoableAction
    {
        //Variables
        protected LayerVariablesCollection _layersCollection;
        protected double _opacity;
        protected Dictionary<LayerVariables, double> _state;

        //Constructor
        public VisibilitySetAll(LayerVariablesCollection layersCollection, double opacity)
        {
            if (layersCollection == null)
            {
                throw new ArgumentNullException("layersCollection");
            }

            _layersCollection = layersCollection;
            _opacity = opacity;
            _Script = FormatScript(ARGUMENT_NAMES, layersCollection, opacity);
            TargetCollection = _layersCollection;
        }

        static private string[] ARGUMENT_NAMES = new string[] { "layers", "opacity" };

        public override bool Execute()
        {
            // Snapshot of each layer's opacity, keyed by layer object rather than position, taken
            // before any change; Undo hands it to ApplyVisibilityStates.
            _state = Utility.GetVisibilityStates(_layersCollection);

            bool hasChanged = false;
            foreach (LayerVariables layer in _layersCollection)
            {
                if (layer.Opacity != _opacity)
                {
                    layer.Opacity = _opacity;
                    hasChanged = true;
                }
            }
            return hasChanged;
        }

        public override bool Undo()
        {
            Utility.ApplyVisibilityStates(_layersCollection, _state);
            return true;
        }
    }
}
