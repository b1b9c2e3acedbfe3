/*
 * Sets the opacity of one given layer object and restores the earlier opacity in Undo. The earlier
 * value is read in Execute unless _undoDataSet shows that it was already supplied.
 */
using System;

namespace ControlGradeDesign.Actions.Layers
{
    using ScriptableActions;
    using ControlLayerManagement.Models;

    public class VisibilitySet : UndoableAction
    {
        //Variables
        protected LayerVariablesCollection _layersCollection;
        protected double _opacity;
        protected double _preChangeOpacity;
        protected LayerVariables _layerVariables;

        //Constructor
        public VisibilitySet(LayerVariablesCollection layersCollection, LayerVariables layerVariables, double opacity)
        {
            // The layer itself is not null-checked, so a null layer fails at its first Opacity
            // access in Execute.
            if (layersCollection == null)
            {
                throw new ArgumentNullException("layersCollection");
            }

            _layersCollection = layersCollection;
            _layerVariables = layerVariables;
            _opacity = opacity;
            _Script = FormatScript(ARGUMENT_NAMES, layersCollection, layerVariables, opacity);
            TargetCollection = _layersCollection;
            TargetItem = _layerVariables;
        }

        static private string[] ARGUMENT_NAMES = new string[] { "layers", "layer", "opacity" };

        public override bool Execute()
        {
            if (!_undoDataSet)
            {
                _preChangeOpacity = _layerVariables.Opacity;
            }

            // Exact double comparison: when the target is already 0.5 and 0.5 is asked for,
            // nothing is written and false is returned.
            if (_layerVariables.Opacity != _opacity)
            {
                _layerVariables.Opacity = _opacity;
                return true;
            }
            return false;
        }

        public override bool Undo()
        {
            // Returns false when the opacity already equals the saved value.
            if (_layerVariables.Opacity != _preChangeOpacity)
            {
                _layerVariables.Opacity = _preChangeOpacity;
                return true;
            }
            return false;
        }
    }
}
