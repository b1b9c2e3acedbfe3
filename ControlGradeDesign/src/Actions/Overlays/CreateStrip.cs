using System;
using System.Collections.Generic;
using System.Windows;
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Overlays
{
    /// <summary>
    /// Undoable action that builds a strip overlay from its origin, length, width and bearing and puts it at the top of the layer list.
    /// </summary>
    public class CreateStrip : UndoableAction
    {
        private static readonly string[] ARGUMENT_NAMES = new string[] { "layers", "x", "y", "length", "width", "bearing" };
        protected LayerVariablesCollection _layersCollection;
        private Point _origin;
        private double _length;
        private double _width;
        private double _bearing;
        protected StripOverlay _newLayer;

        public CreateStrip(LayerVariablesCollection layersCollection, double x, double y, double length, double width, double bearing)
        {
            if (layersCollection == null)
            {
                throw new ArgumentNullException("layersCollection");
            }

            _layersCollection = layersCollection;
            _origin = new Point(x, y);
            _length = length;
            _width = width;
            _bearing = bearing;
            _Script = FormatScript(ARGUMENT_NAMES, new object[] { layersCollection, x, y, length, width, bearing });
            TargetCollection = _layersCollection;
        }

        /// <summary>
        /// A caller may supply the layer it drew; Execute then inserts it instead of building one.
        /// </summary>
        public StripOverlay NewLayer
        {
            get { return _newLayer; }
            set { _newLayer = value; }
        }

        public override bool Execute()
        {
            // Built only once, so a redo reinserts the same instance that Undo removed.
            if (_newLayer == null)
            {
                _newLayer = new StripOverlay(_origin, _length, _width, _bearing);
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
