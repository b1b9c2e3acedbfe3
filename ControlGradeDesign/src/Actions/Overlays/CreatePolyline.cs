using System;
using System.Collections.Generic;
using System.Windows;
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Overlays
{
    /// <summary>
    /// Undoable action that builds a polyline overlay from a flat x,y coordinate list and puts it at the top of the layer list.
    /// </summary>
    public class CreatePolyline : UndoableAction
    {
        private static readonly string[] ARGUMENT_NAMES = new string[] { "layers", "coordinates", "polylineIndices" };
        protected LayerVariablesCollection _layersCollection;
        private double[] _coordinates;
        private List<int> _polylineIndices;
        protected PolylineOverlay _newLayer;

        public CreatePolyline(LayerVariablesCollection layersCollection, double[] coordinates, List<int> polylineIndices)
        {
            if (layersCollection == null)
            {
                throw new ArgumentNullException("layersCollection");
            }

            _layersCollection = layersCollection;
            _coordinates = coordinates ?? throw new ArgumentNullException("coordinates");
            _polylineIndices = polylineIndices;
            _Script = FormatScript(ARGUMENT_NAMES, new object[] { layersCollection, coordinates, polylineIndices });
            TargetCollection = _layersCollection;
        }

        /// <summary>
        /// A caller may supply the layer it drew; Execute then inserts it instead of building one.
        /// </summary>
        public PolylineOverlay NewLayer
        {
            get { return _newLayer; }
            set { _newLayer = value; }
        }

        public override bool Execute()
        {
            // Built only once, so a redo reinserts the same instance that Undo removed.
            if (_newLayer == null)
            {
                _newLayer = new PolylineOverlay(PointsFromCoordinates(_coordinates), _polylineIndices);
            }

            _newLayer.IsActive = true;
            _layersCollection.Insert(0, _newLayer);
            TargetItem = _newLayer;
            return true;
        }

        /// <summary>
        /// Pairs a flat x,y list into points; an odd trailing value is dropped.
        /// </summary>
        internal static List<Point> PointsFromCoordinates(double[] coordinates)
        {
            var vertices = new List<Point>();
            for (int i = 0; i + 1 < coordinates.Length; i += 2)
            {
                vertices.Add(new Point(coordinates[i], coordinates[i + 1]));
            }
            return vertices;
        }

        public override bool Undo()
        {
            if (_newLayer != null)
            {
                _layersCollection.Remove(_newLayer);
            }
            return true;
        }
    }
}
