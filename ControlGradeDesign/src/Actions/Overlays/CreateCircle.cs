using System;
using System.Collections.Generic;
using System.Windows;
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Overlays
{
    /// <summary>
    /// Undoable action that builds a circle overlay from its centre and a point on its rim and puts it at the top of the layer list.
    /// </summary>
    public class CreateCircle : UndoableAction
    {
        private static readonly string[] ARGUMENT_NAMES = new string[] { "layers", "centerX", "centerY", "radiusX", "radiusY" };
        protected LayerVariablesCollection _layersCollection;
        private Point _center;
        private Point _radiusPoint;
        protected CircleOverlay _newLayer;

        public CreateCircle(LayerVariablesCollection layersCollection, double centerX, double centerY, double radiusX, double radiusY)
        {
            if (layersCollection == null)
            {
                throw new ArgumentNullException("layersCollection");
            }

            _layersCollection = layersCollection;
            _center = new Point(centerX, centerY);
            _radiusPoint = new Point(radiusX, radiusY);
            _Script = FormatScript(ARGUMENT_NAMES, new object[] { layersCollection, centerX, centerY, radiusX, radiusY });
            TargetCollection = _layersCollection;
        }

        /// <summary>
        /// A caller may supply the layer it drew; Execute then inserts it instead of building one.
        /// </summary>
        public CircleOverlay NewLayer
        {
            get { return _newLayer; }
            set { _newLayer = value; }
        }

        public override bool Execute()
        {
            // Built only once, so a redo reinserts the same instance that Undo removed.
            if (_newLayer == null)
            {
                _newLayer = new CircleOverlay(_center, _radiusPoint);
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
