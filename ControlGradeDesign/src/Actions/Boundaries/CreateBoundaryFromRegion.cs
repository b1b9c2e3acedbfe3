/*
 * Creates a new boundary layer from a region layer, as an undoable action. Execute converts the
 * region with BoundaryLayerVariables.Create, copies the UTM zone, the utmNs value and the display
 * name onto the result, and inserts it at the front of the collection. Undo removes that layer if
 * one was created.
 */
using System;
using ControlLayerManagement.Models;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Boundaries
{
    public class CreateBoundaryFromRegion : UndoableAction
    {
        static string[] ARGUMENT_NAMES = new[] { "layers", "region", "utmZone", "utmNs" };
        protected LayerVariablesCollection _boundaryCollection = null;
        protected RegionLayerVariables _layer = null;
        int _utmZone;
        string _utmNs;
        private LayerVariables _layerAdded;

        public CreateBoundaryFromRegion(LayerVariablesCollection boundaryCollection, RegionLayerVariables regionLayer, int utmZone, string utmNs)
        {
            if (boundaryCollection == null)
            {
                throw new ArgumentNullException("boundaryCollection");
            }

            if (regionLayer == null)
            {
                throw new ArgumentNullException("regionLayer");
            }

            // A missing utmNs falls back to "S".
            if (string.IsNullOrEmpty(utmNs))
            {
                utmNs = "S";
            }

            _boundaryCollection = boundaryCollection;
            _layer = regionLayer;
            _utmZone = utmZone;
            _utmNs = utmNs;

            _Script = FormatScript(ARGUMENT_NAMES, new[] { boundaryCollection, regionLayer == null ? "-1" : (object)regionLayer, utmZone, utmNs });

            TargetCollection = _boundaryCollection;
            TargetItem = _layer;
        }

        /// <summary>
        /// Execute the action
        /// </summary>
        /// <returns>true, if the action is completed</returns>
        public override bool Execute()
        {
            // Create may return null, and then nothing is inserted and Execute returns false.
            BoundaryLayerVariables boundaryLayer = BoundaryLayerVariables.Create(_layer);
            if (boundaryLayer != null)
            {
                boundaryLayer.UtmZone = _utmZone;
                boundaryLayer.UtmNs = _utmNs;
                boundaryLayer.DisplayName = _layer.DisplayName;
                boundaryLayer.IsActive = true;
                // Remembered so that Undo removes exactly this layer. It stays null if no layer
                // was created, which Undo checks.
                _layerAdded = boundaryLayer;
                _boundaryCollection.Insert(0, boundaryLayer);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Undo the action
        /// </summary>
        /// <returns>true, if the action is undone</returns>
        public override bool Undo()
        {
            if (_layerAdded != null)
            {
                _boundaryCollection.Remove(_layerAdded);
            }

            return true;
        }
    }
}
