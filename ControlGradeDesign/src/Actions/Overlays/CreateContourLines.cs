/*
 * Creates a contour lines layer from an elevations collection and puts it at the top of the layer
 * list, with undo. The constructor validates the collections and stores the seed point, start
 * elevation and interval, then records the call as a script. Execute builds the overlay once and
 * reuses it on every later run, so redo re-inserts the same instance. Undo removes it again.
 */
using System;
using System.Windows;
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Overlays
{
    public class CreateContourLines : UndoableAction
    {
        protected LayerVariablesCollection _layersCollection;
        protected LayerVariablesCollection _elevationsCollection;
        protected double _x;
        protected double _y;
        protected double _startElevation;
        /// <summary>
        /// Starts at 1.0, but the constructor always overwrites it with the caller's interval.
        /// </summary>
        protected double _verticalInterval = 1.0;
        protected ContourLinesOverlay _newLayer;

        public CreateContourLines(LayerVariablesCollection layersCollection, LayerVariablesCollection elevationsCollection,
            double x, double y, double startElevation, double verticalInterval)
        {
            if (layersCollection == null)
            {
                throw new ArgumentNullException("layersCollection");
            }
            if (elevationsCollection == null)
            {
                throw new ArgumentNullException("elevationsCollection");
            }

            _layersCollection = layersCollection;
            _elevationsCollection = elevationsCollection;
            _startElevation = startElevation;
            _verticalInterval = verticalInterval;
            _x = x;
            _y = y;
            _Script = FormatScript(ARGUMENT_NAMES, new object[] { layersCollection, elevationsCollection, x, y, startElevation, verticalInterval });
            // TargetItem is set in Execute instead, because the layer exists only after it is
            // built.
            TargetCollection = _layersCollection;
        }

        public override bool Execute()
        {
            // Builds only on the first run, or when no layer was assigned through NewLayer. A
            // layer set beforehand is inserted as given.
            if (_newLayer == null)
            {
                _newLayer = new ContourLinesOverlay(_elevationsCollection, new Point(_x, _y),  _startElevation, _verticalInterval);
            }

            _newLayer.IsActive = true;
            // Index 0 puts the new layer first in the collection.
            _layersCollection.Insert(0, _newLayer);
            TargetItem = _newLayer;
            return true;
        }

        public override bool Undo()
        {
            // Nothing to remove if Execute never ran and no layer was assigned.
            if (_newLayer != null)
            {
                _layersCollection.Remove(_newLayer);
            }

            return true;
        }

        /// <summary>
        /// The setter replaces the layer that Execute will insert and Undo will remove.
        /// </summary>
        public ContourLinesOverlay NewLayer
        {
            get { return _newLayer; }
            set { _newLayer = value; }
        }


        private static string[] ARGUMENT_NAMES = new string[] { "layers", "elevations", "x", "y", "startelevation", "verticalinterval" };
    }
}
