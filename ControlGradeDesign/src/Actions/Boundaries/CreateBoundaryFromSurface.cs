/*
 * Builds a new boundary layer from an elevation surface layer, as an undoable action. Execute
 * constructs the boundary directly from the surface and inserts it at the front of the collection.
 * Argument exceptions from that constructor become a message box and a false result. Undo removes
 * the layer that was inserted.
 */
using System;
using System.Windows;
using ControlLayerManagement.Models;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Boundaries
{
    public class CreateBoundaryFromSurface : UndoableAction
    {
        private static readonly string[] ARGUMENT_NAMES = new[] { "layers", "surface" };
        protected LayerVariablesCollection _boundaryCollection = null;
        protected ElevationLayerVariables _layer = null;
        private LayerVariables _layerAdded;

        public CreateBoundaryFromSurface(LayerVariablesCollection boundaryCollection, ElevationLayerVariables surfaceLayer)
        {
            if (boundaryCollection == null)
            {
                throw new ArgumentNullException("boundaryCollection");
            }

            if (surfaceLayer == null)
            {
                throw new ArgumentNullException("surfaceLayer");
            }

            _boundaryCollection = boundaryCollection;
            _layer = surfaceLayer;

            _Script = FormatScript(ARGUMENT_NAMES, new object[] { boundaryCollection, surfaceLayer });

            TargetCollection = _boundaryCollection;
        }

        /// <summary>
        /// Execute the action
        /// </summary>
        /// <returns>true, if the action is completed</returns>
        public override bool Execute()
        {
            try
            {
                // The catch below treats ArgumentException and ArgumentNullException from this
                // constructor as a surface too thin to outline. Other exceptions are not caught
                // here.
                BoundaryLayerVariables boundaryLayer = new BoundaryLayerVariables(_layer);
                boundaryLayer.IsActive = true;
                // Set only after construction succeeded, so a failed first run leaves nothing for
                // Undo to remove.
                _layerAdded = boundaryLayer;
                _boundaryCollection.Insert(0, boundaryLayer);

                return true;
            }
            catch (Exception ex) when (ex is ArgumentException || ex is ArgumentNullException)
            {
                MessageBox.Show(
                    "Unable to create a boundary for this layer. It doesn't have enough data - it's either only 1 pixel high or 1 pixel wide.");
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
