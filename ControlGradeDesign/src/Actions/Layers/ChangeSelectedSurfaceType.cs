/*
 * Sets the surface type of each selected elevation layer and records every selected elevation
 * layer's earlier type by Id so that Undo can restore it. An overlay layer changes only when its
 * DataUnits is exactly "METERS"; a non-overlay layer changes whenever its type differs. Unselected
 * and non-elevation layers are not touched.
 */
using System;
using System.Collections.Generic;

namespace ControlGradeDesign.Actions.Layers
{
    using ControlLayerManagement.Models;
    using ScriptableActions;

    public class ChangeSelectedSurfaceType : UndoableAction
    {
        //Variables
        private static string[] ARGUMENT_NAMES = new string[] { "layers", "surfaceType" };
        protected LayerVariablesCollection _layersCollection;
        protected SurfaceType _surfaceType;
        /// <summary>
        /// Keyed by layer Id rather than position, so Undo still finds the layers after they are
        /// reordered.
        /// </summary>
        protected Dictionary<int, SurfaceType> _state = new Dictionary<int, SurfaceType>();

        //Constructor
        public ChangeSelectedSurfaceType(LayerVariablesCollection layersCollection, SurfaceType surfaceType)
        {
            if (layersCollection == null)
            {
                throw new ArgumentNullException("layersCollection");
            }

            _layersCollection = layersCollection;
            _surfaceType = surfaceType;

            _Script = FormatScript(ARGUMENT_NAMES, layersCollection, surfaceType);
            TargetCollection = _layersCollection;
        }

        /// <summary>
        /// Execute this action.
        /// </summary>
        /// <returns><b>true</b> if the data has changed.</returns>
        public override bool Execute()
        {
            if (_layersCollection.Count == 0)
            {
                return false;
            }

            // Cleared on each run so that a repeated Execute starts from fresh entries;
            // Dictionary.Add would throw on an Id already present.
            _state.Clear();

            bool hasChanged = false;

            foreach (LayerVariables layer in _layersCollection)
            {
                if (layer.IsSelected)
                {
                    if (layer is ElevationLayerVariables elevationLayer)
                    {
                        // Recorded even when the type already matches or the change is blocked.
                        // Undo then finds the value equal and skips the layer.
                        _state.Add(layer.Id, elevationLayer.SurfaceType);

                        if (elevationLayer.SurfaceType != _surfaceType)
                        {
                            // Example: an overlay with DataUnits "FEET" keeps its type, while an
                            // overlay with "METERS", or any non-overlay, takes the new type. The
                            // string comparison is exact and case-sensitive.
                            if (!elevationLayer.IsOverlay || elevationLayer.DataUnits == "METERS")
                            {
                                elevationLayer.SurfaceType = _surfaceType;
                                hasChanged = true;
                            }
                        }
                    }
                }
            }

            return hasChanged;
        }

        /// <summary>
        /// Undoes this action.
        /// </summary>
        /// <returns><b>true</b> if the data has changed.</returns>
        public override bool Undo()
        {
            // When nothing was recorded, because the collection was empty or no selected elevation
            // layer was found, Undo returns false.
            if (_state == null || _state.Count == 0)
            {
                return false;
            }

            bool hasChanged = false;

            foreach (LayerVariables layer in _layersCollection)
            {
                // Layers removed since Execute are not visited, so only layers still in the
                // collection are restored.
                if (layer is ElevationLayerVariables elevationLayer && _state.TryGetValue(layer.Id, out SurfaceType value))
                {
                    if (elevationLayer.SurfaceType != value)
                    {
                        elevationLayer.SurfaceType = value;
                        hasChanged = true;
                    }
                }
            }

            return hasChanged;
        }
    }
}
