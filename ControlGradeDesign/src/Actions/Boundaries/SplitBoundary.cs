/*
 * Cuts the boundaries of every active boundary layer along one line from (x1, y1) to (x2, y2), as
 * an undoable action. Execute snapshots each eligible layer just before cutting it and keeps the
 * snapshot in a dictionary. Undo reads that dictionary to rebuild the layer's boundary list and
 * refresh its geometry.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using ControlLayerManagement.Models;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Boundaries
{
    public class SplitBoundary : UndoableAction
    {
        private static string[] ARGUMENT_NAMES = new string[] { "layers", "x1", "y1", "x2", "y2" };
        protected LayerVariablesCollection _layersCollection;
        protected Point _point1;
        protected Point _point2;

        /// <summary>
        /// Holds the pre-cut state of the layers Execute kept; it is cleared at the start of each
        /// Execute.
        /// </summary>
        private Dictionary<GeometryLayerVariables, GeometryState> _geometryStates = new Dictionary<GeometryLayerVariables, GeometryState>();

        public SplitBoundary(LayerVariablesCollection layersCollection, double x1, double y1, double x2, double y2)
        {
            if (layersCollection == null)
            {
                throw new ArgumentNullException("layersCollection");
            }

            _layersCollection = layersCollection;
            _point1 = new Point(x1, y1);
            _point2 = new Point(x2, y2);
            _Script = FormatScript(ARGUMENT_NAMES, layersCollection, x1, y1, x2, y2);
            TargetCollection = _layersCollection;
            TargetItem = null;
        }

        public override bool Execute()
        {
            _geometryStates.Clear();
            bool couldCut = false;
            foreach (BoundaryLayerVariables layer in _layersCollection)
            {
                if (layer != null && layer.IsActive && layer.MultiBoundary != null)
                {
                    GeometryState geometryState;
                    geometryState = layer.GetGeometryState();
                    _geometryStates.Add(layer, geometryState);
                    // The | operator evaluates CutPolygons for every layer, whatever the earlier
                    // results were.
                    couldCut = layer.CutPolygons(_point1, _point2, false) | couldCut;
                    // couldCut accumulates over the layers, so a snapshot is dropped only while no
                    // layer so far has cut. With layers A (no cut), B (cut), C (no cut), A's
                    // snapshot is removed but B's and C's are kept, and Undo restores both.
                    if(!couldCut)
                    {
                        _geometryStates.Remove(layer);
                    }
                }
            }
            return couldCut;
        }

        public override bool Undo()
        {
            foreach (BoundaryLayerVariables layer in _layersCollection)
            {
                if (layer != null && layer.MultiBoundary != null)
                {
                    GeometryState geometryState;
                    // Layers without a snapshot are left untouched.
                    if (_geometryStates.TryGetValue(layer, out geometryState))
                    {
                        layer.MultiBoundary.Boundaries.Clear();
                        layer.MultiBoundary.Boundaries.AddRange(geometryState.Boundaries);
                        layer.UpdateGeometry();
                    }
                }
            }
            return true;
        }
    }
}
