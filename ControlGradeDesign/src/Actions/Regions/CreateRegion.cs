/*
 * Adds a region from a coordinate array to an existing region layer, or to a new region layer made
 * for it, as an undoable action. For an existing layer, Execute first stores its geometry state so
 * that Undo can put it back. For a new layer, it sets the UTM zone, the utmNs value and the active
 * flag, and adds the layer to the collection only after AddRegion succeeds. Undo either removes
 * the new layer or restores the stored state.
 */
using System;
using ControlLayerManagement.Models;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Regions
{
    public class CreateRegion : UndoableAction
    {
        protected LayerVariablesCollection _layersCollection = null;
        protected RegionLayerVariables _layer = null;
        double[] _coordinates = null;
        int _utmZone = 0;
        string _utmNs = null;

        protected RegionLayerVariables _newLayer = null;
        protected RegionPolygon _newPolygon = null;
        /// <summary>
        /// Snapshot of the existing layer's geometry from before AddRegion. It is not used when a
        /// new layer is created.
        /// </summary>
        GeometryState _geometryState;

        public CreateRegion(LayerVariablesCollection layersCollection, RegionLayerVariables layer, int utmZone, string utmNs, double[] coordinates)
        {
            if (layersCollection == null)
            {
                throw new ArgumentNullException("layersCollection");
            }

            if (coordinates == null)
            {
                throw new ArgumentNullException("coordinates");
            }

            // Fewer than six coordinate values are rejected, with the same exception type as a
            // null array.
            if (coordinates.Length < 6)
            {
                throw new ArgumentNullException("coordinates");
            }

            // A missing utmNs falls back to "S".
            if (string.IsNullOrEmpty(utmNs))
            {
                utmNs = "S";
            }

            _layersCollection = layersCollection;
            _layer = layer;
            _coordinates = coordinates;
            _utmZone = utmZone;
            _utmNs = utmNs;

            // A null layer is written to the script as "-1".
            _Script = FormatScript(ARGUMENT_NAMES, new[] { layersCollection, layer == null ? "-1" : (object)layer, utmZone, utmNs, coordinates });

            TargetCollection = _layersCollection;
            TargetItem = _layer;
        }

        /// <summary>
        /// Execute the action
        /// </summary>
        /// <returns>true, if the action is completed</returns>
        public override bool Execute()
        {
            RegionLayerVariables layer;

            if (_layer != null)
            {
                // Taken before AddRegion changes the layer, because Undo restores the whole
                // geometry instead of removing one region.
                _geometryState = _layer.GetGeometryState();
                layer = _layer;
            }
            else
            {
                layer = new RegionLayerVariables();

                _newLayer = layer;

                layer.UtmZone = _utmZone;
                layer.UtmNs = _utmNs;

                layer.IsActive = true;
            }

            // On failure a new layer has not been added yet, so the collection is unchanged.
            if (!layer.AddRegion(_coordinates))
            {
                return false;
            }

            if (_newLayer != null)
            {
                _layersCollection.Add(_newLayer);
            }

            return true;
        }

        /// <summary>
        /// Undo the action
        /// </summary>
        /// <returns>true, if the action is undone</returns>
        public override bool Undo()
        {
            if (_newLayer != null)
            {
                _layersCollection.Remove(_newLayer);
            }
            else
            {
                _layer.ApplyGeometryState(_geometryState);
            }

            return true;
        }

        static string[] ARGUMENT_NAMES = new[] { "layers", "layer", "utmZone", "utmNs", "coordinates" };
    }
}
