/*
 * Adds a flow path layer, seeded on a grid of the given size around a point, to the top of the
 * layer list, with undo. The constructor checks both collections, stores the inputs and records
 * the call as a script. Execute creates the overlay only once and re-inserts that instance on
 * redo, and Undo takes it out of the list.
 */
using System;
using System.Windows;
using ControlFlowPath;
using ControlLayerManagement.Models;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Overlays
{
    public class CreateFlowPaths : UndoableAction
    {
        protected LayerVariablesCollection _layersCollection;
        protected LayerVariablesCollection _elevationsCollection;
        protected double _x;
        protected double _y;
        protected double _seedPointGridSize;
        /// <summary>
        /// Holds the built or assigned layer between Execute and Undo, so redo reuses it.
        /// </summary>
        protected FlowPathOverlay _newLayer;

        public CreateFlowPaths(LayerVariablesCollection layersCollection, LayerVariablesCollection elevationsCollection,
            double x, double y, double seedPointGridSize)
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
            _seedPointGridSize = seedPointGridSize;
            _x = x;
            _y = y;
            _Script = FormatScript(ARGUMENT_NAMES, new object[] { layersCollection, elevationsCollection, x, y, seedPointGridSize });
            // TargetItem waits until Execute, when the layer first exists.
            TargetCollection = _layersCollection;
        }

        public override bool Execute()
        {
            // A layer supplied through NewLayer before the first Execute is used as is and not
            // rebuilt.
            if (_newLayer == null)
            {
                _newLayer = new FlowPathOverlay(_elevationsCollection, new Point(_x, _y),  _seedPointGridSize);
            }

            _newLayer.IsActive = true;
            // Inserting at 0 makes the flow paths the first layer.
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

        /// <summary>
        /// Lets callers read the created layer after Execute or supply one beforehand.
        /// </summary>
        public FlowPathOverlay NewLayer
        {
            get { return _newLayer; }
            set { _newLayer = value; }
        }


        private static string[] ARGUMENT_NAMES = new string[] { "layers", "elevations", "x", "y", "seedPointGridSize" };
    }
}
