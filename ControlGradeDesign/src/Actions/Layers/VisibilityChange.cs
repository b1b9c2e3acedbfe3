/*
 * Undoable action that gives every layer in one collection the same opacity. Execute saves each
 * layer's current visibility state before changing anything, and Undo applies that saved map back
 * through Utility.
 */
using System;
using System.Collections.Generic;
using ControlLayerManagement;
using ControlLayerManagement.Models;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Layers
{
    public class VisibilityChange : UndoableAction
    {
        private static string[] ARGUMENT_NAMES = { "layers", "opacity" };
        protected LayerVariablesCollection _layersCollection;
        protected double _opacity;
        protected Dictionary<LayerVariables, double> _state;

        public VisibilityChange(LayerVariablesCollection layersCollection, double opacity)
        {
            if (layersCollection is null) { throw new ArgumentNullException(nameof(layersCollection)); }
            _layersCollection = layersCollection;
            _opacity = opacity;
            _Script = FormatScript(ARGUMENT_NAMES, layersCollection, opacity);
            TargetCollection = _layersCollection;
        }

        public override bool Execute()
        {
            _state = Utility.GetVisibilityStates(_layersCollection);
            bool changed = false;
            foreach (LayerVariables layer in _layersCollection)
            {
                // Only layers whose opacity differs are written; Execute returns true if at least
                // one changed, so setting 1.0 on layers already at 1.0 reports false.
                if (layer.Opacity != _opacity)
                {
                    layer.Opacity = _opacity;
                    changed = true;
                }
            }
            return changed;
        }

        public override bool Undo()
        {
            Utility.ApplyVisibilityStates(_layersCollection, _state);
            return true;
        }
    }
}
