using System;
using System.Collections.Generic;
using System.Windows;
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Overlays
{
    /// <summary>
    /// Undoable action that builds a line overlay holding one labelled line and puts it at the top of the layer list.
    /// </summary>
    public class CreateLine : UndoableAction
    {
        private static readonly string[] ARGUMENT_NAMES = new string[] { "layers", "x1", "y1", "x2", "y2", "label", "arrowAtStart", "arrowAtEnd" };
        protected LayerVariablesCollection _layersCollection;
        private Point _startPoint;
        private Point _endPoint;
        private string _label;
        private bool _arrowAtStart;
        private bool _arrowAtEnd;
        protected LineOverlay _newLayer;

        public CreateLine(LayerVariablesCollection layersCollection, double x1, double y1, double x2, double y2, string label, bool arrowAtStart, bool arrowAtEnd)
        {
            if (layersCollection == null)
            {
                throw new ArgumentNullException("layersCollection");
            }

            _layersCollection = layersCollection;
            _startPoint = new Point(x1, y1);
            _endPoint = new Point(x2, y2);
            _label = label;
            _arrowAtStart = arrowAtStart;
            _arrowAtEnd = arrowAtEnd;
            _Script = FormatScript(ARGUMENT_NAMES, new object[] { layersCollection, x1, y1, x2, y2, label, arrowAtStart, arrowAtEnd });
            TargetCollection = _layersCollection;
        }

        /// <summary>
        /// A caller may supply the layer it drew; Execute then inserts it instead of building one.
        /// </summary>
        public LineOverlay NewLayer
        {
            get { return _newLayer; }
            set { _newLayer = value; }
        }

        public override bool Execute()
        {
            // Built only once, so a redo reinserts the same instance that Undo removed.
            if (_newLayer == null)
            {
                _newLayer = new LineOverlay(_startPoint, _endPoint, _label, _arrowAtStart, _arrowAtEnd);
            }

            _newLayer.IsActive = true;
            _layersCollection.Insert(0, _newLayer);
            TargetItem = _newLayer;
            return true;
        }

        public override bool Undo()
        {
            if (_newLayer != null)
            {
                _layersCollection.Remove(_newLayer);
            }
            return true;
        }
    }
}
