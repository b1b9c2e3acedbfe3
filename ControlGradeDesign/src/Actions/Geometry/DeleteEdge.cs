/*
 * Undoable action that removes the edge between two vertices of a geometry layer, refusing edits
 * that break geometry that was valid. Execute checks both indices, snapshots the geometry, notes
 * whether it already had validity errors, deletes the edge, and rolls back through Undo if valid
 * geometry became invalid. Undo reapplies the snapshot.
 */
using System;
using System.Linq;
using System.Windows;
using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Geometry
{
    public class DeleteEdge : UndoableAction
    {
        private static string[] ARGUMENT_NAMES = new string[] { "layer", "vertex1", "vertex2" };

        protected GeometryLayerVariables _layer;
        protected int _vertexIndex1;
        protected int _vertexIndex2;
        private GeometryState _geometryState;

        public DeleteEdge(GeometryLayerVariables layer, int vertexIndex1, int vertexIndex2)
        {
            if (layer is null) { throw new ArgumentNullException(nameof(layer)); }

            _layer = layer;
            _vertexIndex1 = vertexIndex1;
            _vertexIndex2 = vertexIndex2;
            _Script = FormatScript(ARGUMENT_NAMES, layer, vertexIndex1, vertexIndex2);
            TargetCollection = null;
            TargetItem = _layer;
        }

        public override bool Execute()
        {
            // Indices are checked against the vertex count at execute time; with 5 vertices only 0
            // to 4 pass, and a failed check returns false before any snapshot is taken.
            if (_vertexIndex1 < 0 || _vertexIndex1 >= _layer.Vertices.Count) { return false; }
            if (_vertexIndex2 < 0 || _vertexIndex2 >= _layer.Vertices.Count) { return false; }
            _geometryState = _layer.GetGeometryState();
            // Any result other than the default GeometryValidityErrors value counts as an error,
            // so geometry that was already invalid may still be edited without rollback.
            var hadErrors = _layer.IsGeometryValid() != default(GeometryValidityErrors);
            if (!_layer.DeleteEdge(_vertexIndex1,_vertexIndex2)) { return false; }
            if (!hadErrors && _layer.IsGeometryValid() != default(GeometryValidityErrors))
            {
                Undo();
                return false;
            }
            return true;
        }

        public override bool Undo()
        {
            _layer.ApplyGeometryState(_geometryState);
            return true;
        }
    }
}
