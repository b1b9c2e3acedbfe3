/*
 * Undoable action that adds a point to a geometry layer at a given segment index. Execute
 * snapshots the layer's whole geometry state before calling AddVertex, and Undo restores that
 * snapshot rather than removing the point, so Undo relies on Execute having run first.
 */
using System;
using System.Windows;
using ControlLayerManagement.Models;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Geometry
{
    public class AddVertex : UndoableAction
    {
        private static string[] ARGUMENT_NAMES = new string[] { "layer", "x", "y", "segment" };

        protected IGeometryLayer _layer;
        protected int _segmentIndex;
        private Point _newCoordinates;
        private GeometryState _geometryState;

        public AddVertex(LayerVariables layer, double x, double y, int segment)
        {
            if (layer == null) throw new ArgumentNullException(nameof(layer));

            _layer = layer as IGeometryLayer;
            _newCoordinates = new Point(x, y);
            _segmentIndex = segment;

            // The script records the constructor arguments, including the layer object itself, in
            // the order of ARGUMENT_NAMES.
            _Script = FormatScript(ARGUMENT_NAMES, layer, x, y, segment);
            TargetCollection = null;
            TargetItem = _layer;
        }

        public override bool Execute()
        {
            _geometryState = _layer.GetGeometryState();
            _layer.AddVertex(_newCoordinates, _segmentIndex);
            // The layer's AddVertex outcome is not inspected, so Execute reports true whenever it
            // returns.
            return true;
        }

        public override bool Undo()
        {
            _layer.ApplyGeometryState(_geometryState);
            return true;
        }
    }
}
