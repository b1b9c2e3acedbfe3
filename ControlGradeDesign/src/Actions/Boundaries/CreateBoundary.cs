/*
 * Adds one boundary, built from a coordinate array, to an existing boundary layer or to a new
 * layer made for it, as an undoable action. When no layer is given, Execute builds a fresh layer
 * with an empty MultiBoundary and the stored UTM zone and utmNs value. It adds that layer to the
 * collection only after the boundary was accepted. Undo removes the whole new layer, or only the
 * added boundary from an existing layer.
 */
using System;
using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using ScriptableActions;
using VectorStructures.Boundaries;

namespace ControlGradeDesign.Actions.Boundaries
{
    public class CreateBoundary : UndoableAction
    {
        protected LayerVariablesCollection _layersCollection = null;
        protected BoundaryLayerVariables _layer = null;
        double[] _coordinates = null;
        int _utmZone = 0;
        string _utmNs = null;

        protected BoundaryLayerVariables _newLayer = null;
        protected SingleBoundary _newSingleBoundary = null;
        /// <summary>
        /// Set by Execute from AddBoundary, and it carries the reason a boundary was refused when
        /// Execute returns false.
        /// </summary>
        public GeometryValidityErrors CreateBoundaryError;

        public CreateBoundary(LayerVariablesCollection layersCollection, BoundaryLayerVariables layer, int utmZone, string utmNs, double[] coordinates)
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
            BoundaryLayerVariables layer;
            MultiBoundary multiBoundary;

            if (_layer != null)
            {
                layer = _layer;
                multiBoundary = _layer.MultiBoundary;
            }
            else
            {
                layer = new BoundaryLayerVariables();
                multiBoundary = new MultiBoundary();
                multiBoundary.Boundaries = new System.Collections.Generic.List<SingleBoundary>();
                layer.MultiBoundary = multiBoundary;

                _newLayer = layer;

                layer.UtmZone = _utmZone;
                layer.UtmNs = _utmNs;

                layer.IsActive = true;
            }

            // A null result means the coordinates were refused. The new layer has not been added
            // yet, so returning false leaves the collection as it was.
            _newSingleBoundary = layer.AddBoundary(_coordinates, out CreateBoundaryError);
            if (_newSingleBoundary == null)
            {
                return false;
            }

            // _newLayer is set only on the new-layer path, so the layer is added once, after its
            // boundary exists.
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
                // For an existing layer only the single boundary from Execute is taken out of its
                // list, and then UpdateGeometry is called on the layer.
                _layer.MultiBoundary.Boundaries.Remove(_newSingleBoundary);
                _layer.UpdateGeometry();
            }

            return true;
        }

        static string[] ARGUMENT_NAMES = new[] { "layers", "layer", "utmZone", "utmNs", "coordinates" };
    }
}
