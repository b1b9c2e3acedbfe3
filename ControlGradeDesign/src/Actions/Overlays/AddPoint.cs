/*
 * Adds one point, with a value and a label, to a point overlay as an undoable action. Execute asks
 * the overlay to create the item and keeps the PointLabel it returns. Undo removes exactly that
 * item.
 */
using System;
using System.Windows;
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Overlays
{
    public class AddPoint : UndoableAction
    {
        private static readonly string[] ARGUMENT_NAMES = new string[] { "layers", "layer", "x", "y", "value", "label" };
        protected LayerVariablesCollection _layersCollection;
        protected PointOverlay _layer;
        private double _centerX;
        private double _centerY;
        private double _value;
        private string _label;

        /// <summary>
        /// Set by Execute and null until then, so an Undo before any Execute does nothing.
        /// </summary>
        protected PointLabel _newItem;

        public AddPoint(LayerVariablesCollection layersCollection, PointOverlay layer, double x, double y, double value, string label)
        {
            if (layersCollection == null)
            {
                throw new ArgumentNullException("layersCollection");
            }
            if (layer == null)
            {
                throw new ArgumentNullException("layer");
            }

            _layersCollection = layersCollection;
            _layer = layer;
            _centerX = x;
            _centerY = y;
            _value = value;
            _label = label;
            // value is stored and is included in the script arguments.
            _Script = FormatScript(ARGUMENT_NAMES, layersCollection, layer, x, y, value, label);
            TargetCollection = _layersCollection;
            TargetItem = _layer;
        }

        public override bool Execute()
        {
            // Each Execute creates a fresh item, so a redo adds a new PointLabel instead of
            // putting back the one Undo removed.
            _newItem = _layer.AddItem(new Point(_centerX, _centerY), _value, _label);
            return true;
        }

        public override bool Undo()
        {
            if (_newItem != null)
            {
                _layer.RemoveItem(_newItem);
            }
            return true;
        }
    }
}
