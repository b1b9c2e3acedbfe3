/*
 * Abstract base for selection actions on a layer collection: subclasses record every layer's
 * selection state into _state before changing it, and Undo hands that record back to
 * Utility.ApplySelectionStates.
 */
using System;
using System.Collections.Generic;
using ControlLayerManagement;
using ControlLayerManagement.Models;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Layers
{
    public abstract class SelectAction : UndoableAction
    {
        protected LayerVariablesCollection _layers;
        protected Dictionary<int, bool> _state;

        public SelectAction(LayerVariablesCollection layersCollection)
        {
            if (layersCollection == null) { throw new ArgumentNullException(nameof(layersCollection)); }
            _layers = layersCollection;
            _Script = FormatScript(ARGUMENT_NAMES, layersCollection);
            TargetCollection = _layers;
        }

        public override bool Undo()
        {
            // With no recorded states, as when Execute never ran or met an empty collection, Undo
            // returns false.
            if (_state == null || _state.Count == 0) { return false; }
            return Utility.ApplySelectionStates(_layers, _state);
        }

        private static string[] ARGUMENT_NAMES = { "layers" };
    }
}
