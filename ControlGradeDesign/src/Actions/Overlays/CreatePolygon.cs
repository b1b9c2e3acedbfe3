using System;
using System.Collections.Generic;
using System.Windows;
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Overlays
{
    /// <summary>
    /// Undoable action that builds a polygon overlay from a flat x,y coordinate list and puts it at the top of the layer list.
    /// </summary>
    public class CreatePolygon : UndoableAction
    {
        private static readonly string[] ARGUMENT_NAMES = new string[] { "layers", "coordinates" };
        protected LayerVariablesCollection _layersCollection;
        private double[] _coordinates;
        protected PolygonOverlay _newLayer;

        public CreatePolygon(LayerVariablesCollection layersCollection, double[] coordinates)
        {
            if (layersCollection == null)
            {
                throw new ArgumentNullException("layersCollection");
            }

            _layersCollection = layersCollection;
            _coordinates = coordinates ?? throw new ArgumentNullException("coordinates");
            _Script = FormatScript(ARGUMENT_NAMES, new object[] { layersCollection, coordinates });
            TargetCollection = _layersCollection;
        }

        /// <summary>
        /// A caller may supply the layer it drew; Execute then inserts it instead of building one.
        /// </summary>
        public PolygonOverlay NewLayer
        {
            get { return _newLayer; }
            set { _newLayer = value; }
        }

        public override bool Execute()
        {
            // Built only once, so a redo reinserts the same instance that Undo removed.
            if (_newLayer == null)
            {
                _newLayer = new PolygonOverlay(CreatePolyline.PointsFromCoordinates(_coordinates));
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
