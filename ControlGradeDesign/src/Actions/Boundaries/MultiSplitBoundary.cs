/*
 * Cuts the boundaries of every active boundary layer along a series of line segments, as one
 * undoable step. Execute first snapshots the geometry of each eligible layer. It then applies
 * every segment to every eligible layer, and Undo puts each snapshot back. The snapshot dictionary
 * is the only state shared by the two calls, so Undo restores something only after an Execute that
 * got past the length check.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using ControlLayerManagement.Models;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Boundaries
{
    public class MultiSplitBoundary : UndoableAction
    {
        private static string[] ARGUMENT_NAMES = new string[] { "layers", "coordinates" };
        protected LayerVariablesCollection _layersCollection;
        private double[] _coordinates;

        /// <summary>
        /// Keyed by layer. It is refilled on each Execute and read by Undo to restore the
        /// boundaries as they were before cutting.
        /// </summary>
        private Dictionary<GeometryLayerVariables, GeometryState> _geometryStates = new Dictionary<GeometryLayerVariables, GeometryState>();

        public MultiSplitBoundary(LayerVariablesCollection layersCollection, double[] coordinates)
        {
            if (layersCollection == null)
            {
                throw new ArgumentNullException("layersCollection");
            }
            if (coordinates == null)
            {
                throw new ArgumentNullException("coordinates");
            }

            _layersCollection = layersCollection;
            _coordinates = coordinates;
            _Script = FormatScript(ARGUMENT_NAMES, layersCollection, coordinates);
            TargetCollection = _layersCollection;
            TargetItem = null;
        }

        public override bool Execute()
        {
            // At least one full segment (four numbers) is needed. With fewer, nothing is
            // snapshotted and the snapshots from any earlier run stay in place.
            if (_coordinates.Length < 4)
            {
                return false;
            }
            // All snapshots are taken before the first cut, so a layer cut by several segments is
            // restored to its state before the first of them.
            _geometryStates.Clear();
            foreach (BoundaryLayerVariables layer in _layersCollection)
            {
                if (layer != null && layer.IsActive && layer.MultiBoundary != null)
                {
                    GeometryState geometryState;
                    geometryState = layer.GetGeometryState();
                    _geometryStates.Add(layer, geometryState);
                }
            }
            bool couldCut = false;
            // Values are read as x1, y1, x2, y2 for each segment, and integer division drops an
            // incomplete tail. For example, 10 values give 2 segments and the last 2 values are
            // ignored.
            int count = _coordinates.Length / 4;
            int index = 0;
            for (int i = 0; i < count; i++)
            {
                Point p1 = new Point(_coordinates[index++], _coordinates[index++]);
                Point p2 = new Point(_coordinates[index++], _coordinates[index++]);
                foreach (BoundaryLayerVariables layer in _layersCollection)
                {
                    if (layer != null && layer.IsActive && layer.MultiBoundary != null)
                    {
                        // The non-short-circuit | makes CutPolygons run on every layer even when
                        // couldCut is already true. The result is true if any segment cut any
                        // layer.
                        couldCut = layer.CutPolygons(p1, p2, false) | couldCut;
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
                    // Only layers snapshotted by Execute are restored, and each is restored even
                    // if no segment cut it. IsActive is not checked again here, so a layer
                    // deactivated since Execute is still restored.
                    if(_geometryStates.TryGetValue(layer, out geometryState))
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
