/*
 * Creates a slopes grid overlay over a rectangular area, described by its center, cell size,
 * angle, length and width, and inserts it at the top of the layer list, with undo. The constructor
 * checks both collections and records the call as a script. Execute builds the grid on its first
 * run and re-inserts the same instance on redo. Undo removes it.
 */
using System;
using System.Windows;
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Overlays
{
    public class CreateSlopesGrid : UndoableAction
    {
        protected LayerVariablesCollection _layersCollection;
        protected LayerVariablesCollection _elevationsCollection;
        /// <summary>
        /// The x and y from the constructor, kept as a point for the overlay.
        /// </summary>
        protected Point _center;
        protected double _cellSize;
        protected double _angle;
        protected double _areaLength;
        protected double _areaWidth;
        /// <summary>
        /// Kept between Execute and Undo so redo reinserts the same grid rather than building
        /// another.
        /// </summary>
        protected SlopesGridOverlay _newLayer;

        public CreateSlopesGrid(LayerVariablesCollection layersCollection, LayerVariablesCollection elevationsCollection,
            double x, double y, double cellSize, double angle, double areaLength, double areaWidth)
        {
            if (layersCollection == null)
            {
                throw new ArgumentNullException("layersCollection");
            }
            if (elevationsCollection == null)
            {
                throw new ArgumentNullException("elevationsCollection");
            }

            _layersCollection = layersCollection;
            _elevationsCollection = elevationsCollection;
            _center = new Point(x, y);
            _cellSize = cellSize;
            _angle = angle;
            _areaLength = areaLength;
            _areaWidth = areaWidth;
            _Script = FormatScript(ARGUMENT_NAMES, new object[] { layersCollection, elevationsCollection, x, y, cellSize, angle, areaLength, areaWidth });
            // TargetItem is left for Execute, because the grid does not exist yet.
            TargetCollection = _layersCollection;
        }

        public override bool Execute()
        {
            // A grid assigned through NewLayer before the first Execute skips construction.
            if (_newLayer == null)
            {
                _newLayer = new SlopesGridOverlay(_elevationsCollection, _center, _cellSize, _angle, _areaLength, _areaWidth);
            }
            _newLayer.IsActive = true;
            // Inserted at index 0, so the grid becomes the first layer.
            _layersCollection.Insert(0, _newLayer);
            TargetItem = _newLayer;
            return true;
        }

        public override bool Undo()
        {
            // Undo before any Execute or assignment has nothing to remove.
            if (_newLayer != null)
            {
                _layersCollection.Remove(_newLayer);
            }

            return true;
        }

        /// <summary>
        /// Exposes the grid for reading after Execute, or for supplying one before it.
        /// </summary>
        public SlopesGridOverlay NewLayer
        {
            get { return _newLayer; }
            set { _newLayer = value; }
        }

        private static string[] ARGUMENT_NAMES = new string[] { "layers", "elevations", "x", "y", "cellSize", "angle", "areaLength", "areaWidth" };
    }
}
