/*
 * Undoable action that deletes one vertex from a geometry layer. A snapshot of the geometry is
 * taken first; if the geometry had no validity errors before the deletion but has errors
 * afterwards, the snapshot is restored and Execute reports false. Undo reapplies the snapshot.
 */
using System;
using System.Windows;
using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Geometry
{
    public class DeleteVertex : UndoableAction
    {
        private static string[] ARGUMENT_NAMES = new string[] { "layer", "vertex" };

        protected LayerVariables _layer;
        protected IGeometryLayer _geometryLayer;
        protected int _vertexIndex;
        private GeometryState _geometryState;

        public DeleteVertex(LayerVariables layer, int vertexIndex)
        {
            if (layer == null) throw new ArgumentNullException(nameof(layer));
            // A layer that does not implement IGeometryLayer is rejected with the same
            // ArgumentNullException as a null layer.
            _geometryLayer = layer as IGeometryLayer;
            if (_geometryLayer == null) throw new ArgumentNullException(nameof(layer));
            _layer = layer;
            _vertexIndex = vertexIndex;

            _Script = FormatScript(ARGUMENT_NAMES, layer, vertexIndex);
            TargetCollection = null;
            TargetItem = _layer;
        }

        public override bool Execute()
        {
            _geometryState = _geometryLayer.GetGeometryState();

            var hadErrors = _geometryLayer.IsGeometryValid() != default(GeometryValidityErrors);
            // A false result from the layer's DeleteVertex is passed straight on, without
            // restoring the snapshot.
            if (!_geometryLayer.DeleteVertex(_vertexIndex)) { return false; }
            if (!hadErrors && _geometryLayer.IsGeometryValid() != default(GeometryValidityErrors))
            {
                Undo();
                return false;
            }
            return true;
        }

        public override bool Undo()
        {
            _geometryLayer.ApplyGeometryState(_geometryState);
            return true;
        }
    }
}
