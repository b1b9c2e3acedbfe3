/*
 * Undoable action that places a new point between two existing vertices of a geometry layer.
 * Execute snapshots the whole geometry state first and then calls the layer's InsertVertex; Undo
 * puts that snapshot back instead of removing the point.
 */
using System;
using System.Windows;
using ControlLayerManagement.Models;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Geometry
{
    public class InsertVertex : UndoableAction
    {
        private static readonly string[] ARGUMENT_NAMES = new string[] { "layer", "vertex1", "vertex2", "x", "y" };

        protected IGeometryLayer _layer;
        protected int _vertexIndex1;
        protected int _vertexIndex2;
        private Point _newCoordinates;
        private GeometryState _geometryState;

        public InsertVertex(LayerVariables layer, int vertexIndex1, int vertexIndex2, double x, double y)
        {
            if (layer == null) throw new ArgumentNullException(nameof(layer));

            _layer = layer as IGeometryLayer;
            _vertexIndex1 = vertexIndex1;
            _vertexIndex2 = vertexIndex2;
            _newCoordinates = new Point(x, y);
            _Script = FormatScript(ARGUMENT_NAMES, layer, vertexIndex1, vertexIndex2, x, y);
            TargetCollection = null;
            TargetItem = _layer;
        }

        public override bool Execute()
        {
            _geometryState = _layer.GetGeometryState();
            // Both indices and the point are passed through unchanged, and the call's outcome is
            // not inspected, so Execute reports true.
            _layer.InsertVertex(_vertexIndex1, _vertexIndex2, _newCoordinates);
            return true;
        }

        public override bool Undo()
        {
            _layer.ApplyGeometryState(_geometryState);
            return true;
        }
    }
}
