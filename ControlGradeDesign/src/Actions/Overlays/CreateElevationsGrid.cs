using System;
using System.Collections.Generic;
using System.Windows;
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Overlays
{
    /// <summary>
    /// Undoable action that builds an elevations grid overlay from the elevation layers and puts it at the top of the layer list.
    /// </summary>
    public class CreateElevationsGrid : UndoableAction
    {
        private static readonly string[] ARGUMENT_NAMES = new string[] { "layers", "elevations", "x", "y", "cellSize", "angle", "areaLength", "areaWidth" };
        protected LayerVariablesCollection _layersCollection;
        protected LayerVariablesCollection _elevationsCollection;
        private Point _center;
        private double _cellSize;
        private double _angle;
        private double _areaLength;
        private double _areaWidth;
        protected ElevationsGridOverlay _newLayer;

        public CreateElevationsGrid(LayerVariablesCollection layersCollection, LayerVariablesCollection elevationsCollection, double x, double y, double cellSize, double angle, double areaLength, double areaWidth)
        {
            if (layersCollection == null)
            {
                throw new ArgumentNullException("layersCollection");
            }

            _layersCollection = layersCollection;
            _elevationsCollection = elevationsCollection ?? throw new ArgumentNullException("elevationsCollection");
            _center = new Point(x, y);
            _cellSize = cellSize;
            _angle = angle;
            _areaLength = areaLength;
            _areaWidth = areaWidth;
            _Script = FormatScript(ARGUMENT_NAMES, new object[] { layersCollection, elevationsCollection, x, y, cellSize, angle, areaLength, areaWidth });
            TargetCollection = _layersCollection;
        }

        /// <summary>
        /// A caller may supply the layer it drew; Execute then inserts it instead of building one.
        /// </summary>
        public ElevationsGridOverlay NewLayer
        {
            get { return _newLayer; }
            set { _newLayer = value; }
        }

        public override bool Execute()
        {
            // Built only once, so a redo reinserts the same instance that Undo removed.
            if (_newLayer == null)
            {
                _newLayer = new ElevationsGridOverlay(_elevationsCollection, _center, _cellSize, _angle, _areaLength, _areaWidth);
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
