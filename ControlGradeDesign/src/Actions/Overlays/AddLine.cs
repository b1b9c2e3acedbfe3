/*
 * Adds one labelled line, with an optional arrowhead at either end, to an existing line overlay as
 * an undoable, scriptable action. The constructor checks and stores the endpoints and options and
 * records the call as a script. Execute asks the overlay to create the item and keeps it, so Undo
 * removes that same item.
 */
using System;
using System.Windows;
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Overlays
{
    public class AddLine : UndoableAction
    {
        protected LayerVariablesCollection _layersCollection;
        protected LineOverlay _layer;
        protected Point _startPoint;
        protected Point _endPoint;
        protected string _label;
        protected bool _arrowAtStart;
        protected bool _arrowAtEnd;
        /// <summary>
        /// Item returned by the overlay on the latest Execute; it stays null until Execute runs.
        /// </summary>
        protected LineLabel _newItem;

        public AddLine(LayerVariablesCollection layersCollection,
            LineOverlay layer,
            double x1, double y1, double x2, double y2, string label, bool arrowAtStart, bool arrowAtEnd)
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
            _startPoint = new Point(x1, y1);
            _endPoint = new Point(x2, y2);
            _label = label;
            _arrowAtStart = arrowAtStart;
            _arrowAtEnd = arrowAtEnd;
            // ARGUMENT_NAMES and this values array line up position for position, so reordering
            // one means reordering the other.
            _Script = FormatScript(ARGUMENT_NAMES, new object[] { layersCollection, layer, x1, y1, x2, y2, label, arrowAtStart, arrowAtEnd });
            TargetCollection = _layersCollection;
            // The target item is the existing overlay, which is already known here, so it can be
            // set before any execution.
            TargetItem = _layer;
        }

        public override bool Execute()
        {
            // Each Execute builds a new item, so a redo after Undo replaces _newItem rather than
            // re-adding the old one.
            _newItem = _layer.AddItem(_startPoint, _endPoint, _label, _arrowAtStart, _arrowAtEnd);
            return true;
        }

        public override bool Undo()
        {
            // Skips removal when Undo comes before any Execute.
            if (_newItem != null)
            {
                _layer.RemoveItem(_newItem);
            }
            return true;
        }

        private static string[] ARGUMENT_NAMES = new string[] { "layers", "layer", "x1", "y1", "x2", "y2", "label", "arrowAtStart", "arrowAtEnd" };
    }
}
