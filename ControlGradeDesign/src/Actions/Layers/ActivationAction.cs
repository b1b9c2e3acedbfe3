using System;
using System.Collections.Generic;
using ControlLayerManagement.Models;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Layers
{
    /// <summary>
    /// Base of the actions that change which layers are active. Execute saves the active flags
    /// of the whole collection in _state; Undo puts them back by position.
    /// </summary>
    public abstract class ActivationAction : UndoableAction
    {
        private static string[] ARGUMENT_NAMES = { "layers" };
        protected LayerVariablesCollection _layersCollection;
        /// <summary>
        /// Active flags by layer index, taken just before the change.
        /// </summary>
        protected Dictionary<int, bool> _state;

        protected ActivationAction(LayerVariablesCollection layersCollection)
        {
            if (layersCollection == null) { throw new ArgumentNullException(nameof(layersCollection)); }
            _layersCollection = layersCollection;
            _Script = FormatScript(ARGUMENT_NAMES, layersCollection);
            TargetCollection = _layersCollection;
        }

        public override bool Undo()
        {
            // Nothing was captured when Execute bailed out early.
            if (_state == null || _state.Count == 0) { return false; }
            return Utility.ApplyActiveStates(_layersCollection, _state);
        }
    }
}
