/*
 * Cleans the geometry of a set of boundary layers with a threshold, as one undoable step. Execute
 * takes a snapshot of each layer's geometry and runs Clean. It keeps the result only when the
 * cleaned geometry is still valid, and otherwise puts the snapshot back at once. Only layers whose
 * clean was kept are recorded in _stateLayers, and Undo reads that dictionary to restore them.
 */
using System;
using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using ScriptableActions;
using System.Collections.Generic;

namespace ControlGradeDesign.Actions.Boundaries
{
    public class CleanBoundaries : UndoableAction
    {
        protected LayerVariablesCollection _layersCollection = null;
        protected BoundaryLayerVariables[] _layers = null;
        protected double _threshold;
        /// <summary>
        /// Keyed by layer, so if the same layer appears twice in the array and both cleans are
        /// kept, the second Add throws.
        /// </summary>
        protected Dictionary<BoundaryLayerVariables, GeometryState> _stateLayers = new Dictionary<BoundaryLayerVariables, GeometryState>();

        public CleanBoundaries(LayerVariablesCollection layersCollection, BoundaryLayerVariables[] layers, double threshold)
        {
            if (layersCollection == null)
            {
                throw new ArgumentNullException("layersCollection");
            }

            if (layers == null)
            {
                throw new ArgumentNullException("layers");
            }

            // An empty array is rejected because the first element is used as TargetItem below.
            if (layers.Length < 1)
            {
                throw new ArgumentException("layers");
            }

            _layersCollection = layersCollection;
            _layers = layers;
            _threshold = threshold;
            _Script = FormatScript(ARGUMENT_NAMES, new object[] { layersCollection, layers, threshold });

            TargetCollection = _layersCollection;
            TargetItem = _layers[0];
        }

        /// <summary>
        /// Execute the action
        /// </summary>
        /// <returns>true, if the action is completed</returns>
        public override bool Execute()
        {
            // Cleared first so that running Execute again records only the states from this run.
            _stateLayers.Clear();
            for (int i = 0; i < _layers.Length; i++)
            {
                BoundaryLayerVariables boundaryLayer = _layers[i];
                // Taken before Clean, because it is the only copy of the pre-clean geometry for
                // both the rollback below and Undo.
                GeometryState geometry = boundaryLayer.GetGeometryState();

                if (boundaryLayer.Clean(_threshold))
                {
                    if (boundaryLayer.IsGeometryValid() == GeometryValidityErrors.None)
                    {
                        _stateLayers.Add(boundaryLayer, geometry);
                    }
                    else
                    {
                        // The cleaned geometry failed validation, so the snapshot is reapplied now
                        // and not recorded, and Undo leaves this layer alone.
                        boundaryLayer.ApplyGeometryState(geometry);
                    }
                }
            }

            // Returns true even when no layer changed or some cleans were rolled back.
            return true;
        }

        /// <summary>
        /// Undo the action
        /// </summary>
        /// <returns>true, if the action is undone</returns>
        public override bool Undo()
        {
            foreach (var keyvalue in _stateLayers)
            {
                BoundaryLayerVariables boundaryLayer = keyvalue.Key;
                GeometryState geometry = keyvalue.Value;
                boundaryLayer.ApplyGeometryState(geometry);
            }

            return true;
        }

        static string[] ARGUMENT_NAMES = new[] { "layersCollection", "cleanLayers", "threshold" };
    }
}
