/*
 * Cuts the active region layers along several straight lines given in one flat coordinate array,
 * as an undoable action. Execute takes a snapshot of the geometry of every region layer in the
 * collection. Then, for each line in turn, it cuts each active region layer along it. Undo applies
 * those snapshots back to the region layers still in the collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CommonLib;
using ControlLayerManagement.Models;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Regions
{
    public class MultiSplitRegion : UndoableAction
    {
        protected LayerVariablesCollection _layersCollection = null;
        double[] _coordinates = null;
        Dictionary<GeometryLayerVariables, GeometryState> _geometryStates = new Dictionary<GeometryLayerVariables, GeometryState>();

        public MultiSplitRegion(LayerVariablesCollection layersCollection, double[] coordinates)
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

            _Script = FormatScript(ARGUMENT_NAMES, new object[] { layersCollection, coordinates });

            TargetCollection = _layersCollection;
            TargetItem = null;
        }

        /// <summary>
        /// Execute the action
        /// </summary>
        /// <returns>true, if the action is completed</returns>
        public override bool Execute()
        {
            // Fewer than four values cannot hold one line, and returning here skips taking the
            // snapshots.
            if (_coordinates.Length < 4)
            {
                return false;
            }


            // Snapshots cover all region layers, active or not, while only the active ones are cut
            // below.
            _geometryStates.Clear();

            foreach (RegionLayerVariables layer in _layersCollection.OfType<RegionLayerVariables>())
            {
                GeometryState geometryState = layer.GetGeometryState();
                _geometryStates.Add(layer, geometryState);
            }

            bool success = false;
            try
            {
                // Each line takes four values in the order x1, y1, x2, y2. Values left after the
                // last full group are ignored; for example, ten values give two lines and the last
                // two values are unused.
                int lineCount = _coordinates.Length / 4;
                int i = 0;
                for (int lineIndex = 0; lineIndex < lineCount; lineIndex++)
                {
                    Point point1 = new Point(_coordinates[i++], _coordinates[i++]);
                    Point point2 = new Point(_coordinates[i++], _coordinates[i++]);

                    foreach (RegionLayerVariables layer in _layersCollection.GetActive().OfType<RegionLayerVariables>())
                    {
                        // The call comes before || so it runs for every layer even after success
                        // is already true. success ends up true if any cut on any line succeeded,
                        // and each line works on the result of the earlier cuts.
                        success = layer.CutPolygons(point1, point2, true) || success;
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is reported and rethrown. The snapshots were taken before any cut
                // was made.
                Telemetry.TrackException(ex);
                throw;
            }

            return success;
        }

        /// <summary>
        /// Undo the action
        /// </summary>
        /// <returns>true, if the action is undone</returns>
        public override bool Undo()
        {
            foreach (RegionLayerVariables layer in _layersCollection.OfType<RegionLayerVariables>())
            {
                GeometryState geometryState;

                if (_geometryStates.TryGetValue(layer, out geometryState))
                {
                    layer.ApplyGeometryState(geometryState);
                }
            }

            return true;
        }

        static string[] ARGUMENT_NAMES = new[] { "layers", "coordinates" };
    }
}
