/*
 * Splits active region layers along one line between two points, as an undoable action, but only
 * where the split leaves valid geometry. Execute takes a snapshot of every active region layer.
 * For each one it performs the cut on a copy and checks the copy's validity, and it repeats the
 * cut on the real layer only when the copy is valid. Undo applies the snapshots back.
 */
using System.Windows;
using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using ScriptableActions;
using System.Collections.Generic;
using System;
using ControlGradeDesign.Actions.Overlays;

namespace ControlGradeDesign.Actions.Regions
{
    public class SplitRegion : UndoableAction
    {
        protected LayerVariablesCollection _layersCollection = null;
        protected Point _point1;
        protected Point _point2;
        /// <summary>
        /// Passed to CutPolygons as its third argument for both the copy and the real layer.
        /// </summary>
        protected bool _simplify;
        Dictionary<GeometryLayerVariables, GeometryState> _geometryStates = new Dictionary<GeometryLayerVariables, GeometryState>();

        public SplitRegion(LayerVariablesCollection layersCollection, double x1, double y1, double x2, double y2, bool simplify)
        {
            if (layersCollection == null)
            {
                throw new ArgumentNullException("layersCollection");
            }

            _layersCollection = layersCollection;
            _point1 = new Point(x1, y1);
            _point2 = new Point(x2, y2);
            _simplify = simplify;

            _Script = FormatScript(ARGUMENT_NAMES, new object[] { layersCollection, x1, y1, x2, y2, simplify });

            TargetCollection = _layersCollection;
            TargetItem = null;
        }

        /// <summary>
        /// Execute the action
        /// </summary>
        /// <returns>true, if the action is completed</returns>
        public override bool Execute()
        {
            // Cleared so that snapshots from an earlier Execute are not reused.
            _geometryStates.Clear();

            foreach (RegionLayerVariables layer in _layersCollection)
            {
                if (layer != null && layer.IsActive)
                {
                    GeometryState geometryState = layer.GetGeometryState();
                    _geometryStates.Add(layer, geometryState);
                }
            }

            bool success = false;
            foreach (RegionLayerVariables layer in _layersCollection)
            {
                if (layer != null && layer.IsActive)
                {
                    // create a copy 
                    RegionLayerVariables cloneLayer = new RegionLayerVariables();

                    foreach (RegionPolygon regionPolygon in layer.Polygons)
                    {
                        cloneLayer.Polygons.Add(new RegionPolygon(regionPolygon));
                    }

                    foreach (Point vertex in layer.Vertices)
                    {
                        cloneLayer.Vertices.Add(new Point(vertex.X, vertex.Y));
                    }

                    bool result = cloneLayer.CutPolygons(_point1, _point2, _simplify);

                    // verify that the  polygons don't have errors
                    if (result)
                    {
                        GeometryValidityErrors geoValidityErrors = cloneLayer.IsGeometryValid();

                        // An invalid result shows the validation message and stops the loop.
                        // Layers already cut stay cut, later layers are not tried, and success
                        // reflects only the earlier layers.
                        if (geoValidityErrors != GeometryValidityErrors.None)
                        {
                            MessageBoxHelper.Show(ImportKml.getValidationErrorMessage(geoValidityErrors) + Environment.NewLine + Environment.NewLine + "Please try again.", "Failed to split region.");
                            break;
                        }

                        // The cut is repeated on the real layer, with the same points and simplify
                        // flag, only after the copy passed validation.
                        layer.CutPolygons(_point1, _point2, _simplify);
                    }

                    // result is already computed, so || here only accumulates whether any layer
                    // was cut.
                    success = result || success;
                }
            }

            return success;
        }

        /// <summary>
        /// Undo the action
        /// </summary>
        /// <returns>true, if the action is undone</returns>
        public override bool Undo()
        {
            foreach (RegionLayerVariables layer in _layersCollection)
            {
                GeometryState geometryState;

                // Only layers that Execute took a snapshot of, because they were active at that
                // time, are restored.
                if (_geometryStates.TryGetValue(layer, out geometryState))
                {
                    layer.ApplyGeometryState(geometryState);
                }
            }

            return true;
        }

        static string[] ARGUMENT_NAMES = new[] { "layers", "x1", "y1", "x2", "y2", "simplify" };
    }
}
