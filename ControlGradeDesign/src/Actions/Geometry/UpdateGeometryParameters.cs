/*
 * Undoable action that switches a geometry layer between two geometry states supplied by the
 * caller. It captures nothing itself: the caller provides both the state before and the state
 * after, and Undo applies the supplied old state.
 */
using System;
using System.Windows;
using ControlLayerManagement.Models;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Geometry
{
    public class UpdateGeometryParameters : UndoableAction
    {
        private static string[] ARGUMENT_NAMES = new string[] { "layer", "oldState", "newState" };

        private IGeometryLayer _layer;
        private GeometryState _geometryStateOld;
        private GeometryState _geometryStateNew;

        public UpdateGeometryParameters(LayerVariables layer, GeometryState oldState, GeometryState newState)
        {
            if (layer == null) throw new ArgumentNullException(nameof(layer));

            _layer = layer as IGeometryLayer;
            _geometryStateOld = oldState;
            _geometryStateNew = newState;
            _Script = FormatScript(ARGUMENT_NAMES, layer, _geometryStateOld, _geometryStateNew);
            TargetCollection = null;
            TargetItem = _layer;
        }

        public override bool Execute()
        {
            // The new state is applied only when it compares unequal to the layer's current state,
            // so re-executing an already applied change skips ApplyGeometryState; either way
            // Execute returns true.
            if (_geometryStateNew != _layer.GetGeometryState())
            {
                _layer.ApplyGeometryState(_geometryStateNew);
            }
            return true;
        }

        public override bool Undo()
        {
            _layer.ApplyGeometryState(_geometryStateOld);
            return true;
        }
    }
}
