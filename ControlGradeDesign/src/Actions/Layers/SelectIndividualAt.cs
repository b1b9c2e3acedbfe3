/*
 * Selects or deselects the layer at a list position. Unless isolated, it first clears the
 * selection of every other layer. The selection states of the whole collection are stored in
 * _state before any change.
 */
using System;
using System.Linq;

namespace ControlGradeDesign.Actions.Layers
{
    using CommonLib;
    using ControlLayerManagement;
    using ControlLayerManagement.Models;
    using ScriptableActions;

    public class SelectIndividualAt : SelectAction
    {
        //Variables
        private static readonly string[] ARGUMENT_NAMES = new string[] { "layers", "layerIndex", "selected", "isolated" };
        protected LayerVariablesCollection _layersCollection;
        protected int _layerIndex;
        protected bool _selected;
        protected bool _isolated;

        //Constructor
        public SelectIndividualAt(LayerVariablesCollection layersCollection, int layerIndex, bool selected, bool isolated)
            : base(layersCollection)
        {
            _layersCollection = layersCollection;
            _layerIndex = layerIndex;
            _selected = selected;
            _isolated = isolated;
            _Script = FormatScript(ARGUMENT_NAMES, layersCollection, layerIndex, selected, isolated);
        }

        public override bool Execute()
        {
            // Logs every run, including runs with an out-of-range index.
            Telemetry.Info("Started SelectIndividualAt");
            bool hasChanged = false;
            // An out-of-range index returns false, and _state is not refreshed.
            if (_layerIndex >= 0 && _layerIndex < _layersCollection.Count)
            {
                _state = Utility.GetSelectionStates(_layersCollection);

                var layer = _layersCollection[_layerIndex];
                TargetItem = layer;

                if (!_isolated)
                {
                    // ClearSelectionExcept's result starts hasChanged, so deselecting another
                    // layer counts even when the target is already in the wanted state.
                    hasChanged = _layersCollection.ClearSelectionExcept(layer);
                }

                if (layer.IsSelected != _selected)
                {
                    layer.IsSelected = _selected;
                    hasChanged = true;
                }
            }
            return hasChanged;
        }
    }
}
