/*
 * Sets the opacity of the layer at a list position and restores the earlier opacity in Undo. The
 * earlier value is read from the layer in Execute unless SetUndoData already supplied one. In that
 * case the supplied value decides whether anything is written.
 */
using System;
using System.Linq;

namespace ControlGradeDesign.Actions.Layers
{
    using ScriptableActions;
    using ControlLayerManagement.Models;

    public class VisibilitySetAt : UndoableAction
    {
        //Variables
        protected LayerVariablesCollection _layersCollection;
        protected double _opacity;
        protected double _preChangeOpacity;
        protected int _layerIndex;

        //Constructor
        public VisibilitySetAt(LayerVariablesCollection layersCollection, int layerIndex, double opacity)
        {
            if (layersCollection == null)
            {
                throw new ArgumentNullException("layersCollection");
            }

            _layersCollection = layersCollection;
            _layerIndex = layerIndex;
            _opacity = opacity;
            _Script = FormatScript(ARGUMENT_NAMES, layersCollection, layerIndex, opacity);
            TargetCollection = _layersCollection;
        }
        
        static private string[] ARGUMENT_NAMES = new string[] { "layers", "layerIndex", "opacity" };

        /// <summary>
        /// Execute this action.
        /// </summary>
        /// <returns><b>true</b> if the data has changed.</returns>
        public override bool Execute()
        {
            bool hasChanged = false;
            if (_layerIndex >= 0 && _layerIndex < _layersCollection.Count)
            {
                var layer = _layersCollection[_layerIndex];
                TargetItem = layer;
                                
                if (!UndoDataSet)
                {
                    _preChangeOpacity = layer.Opacity;
                }

                // This compares the saved value, not the layer's current opacity. Example: with
                // 0.5 supplied and 0.5 asked for, a layer now at 1.0 is left at 1.0 and false is
                // returned.
                if (_preChangeOpacity != _opacity)
                {
                    layer.Opacity = _opacity;
                    hasChanged = true;
                }
            }
            return hasChanged;
        }      

        public override bool Undo()
        {
            // Undo writes to whichever layer sits at the index now and returns true even when the
            // value was already equal.
            if (_layerIndex >= 0 && _layerIndex < _layersCollection.Count)
            {
                _layersCollection[_layerIndex].Opacity = _preChangeOpacity;
                return true;
            }

            return false;
        }

        public override void SetUndoData(object opacity)
        {
            // Only a boxed double is taken; a boxed int does not match and is ignored, leaving
            // UndoDataSet as it was.
            if (opacity is double value)
            {
                _preChangeOpacity = value;
                UndoDataSet = true;
            }
        }
    }    
}
