/*
 * Creates a dam overlay from a flat list of x, y coordinates and inserts it at the front of the
 * layer collection, undoably. Execute builds the overlay only if none is held yet, either from an
 * earlier run or assigned through NewLayer. A redo after Undo therefore reinserts the same
 * instance, and Undo removes it from the collection.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Overlays
{
    public class CreateDam : UndoableAction
    {
        private static readonly string[] ARGUMENT_NAMES = new string[] { "layers", "coordinates" };
        protected LayerVariablesCollection _layersCollection;
        private double[] _coordinates;
        private readonly int _utmZone;
        private readonly string _utmNs;

        protected DamOverlay _newLayer;

        /// <summary>
        /// utmZone defaults to -1 and utmNs to "N"; neither is part of the script arguments.
        /// </summary>
        public CreateDam(LayerVariablesCollection layersCollection, double[] coordinates, int utmZone = -1, string utmNs = "N")
        {
            if (layersCollection == null)
            {
                throw new ArgumentNullException("layersCollection");
            }
            if (coordinates == null)
            {
                throw new ArgumentNullException("coordinates");
            }
            // Fewer than four values, that is fewer than two vertices, are rejected with an
            // exception.
            if (coordinates.Length < 4)
            {
                throw new ArgumentNullException("coordinates");
            }

            _layersCollection = layersCollection;
            _coordinates = coordinates;
            _utmZone = utmZone;
            _utmNs = utmNs;
            _Script = FormatScript(ARGUMENT_NAMES, layersCollection, coordinates);
            TargetCollection = _layersCollection;
        }

        /// <summary>
        /// Assigning a layer here before Execute makes Execute use it as given instead of building
        /// one from the coordinates.
        /// </summary>
        public DamOverlay NewLayer
        {
            get { return _newLayer; }
            set { _newLayer = value; }
        }

        public override bool Execute()
        {
            if (_newLayer == null)
            {
                // Values pair up as x, y and an odd trailing value is dropped. For example, 5
                // values give 2 vertices.
                int count = _coordinates.Length / 2;
                int index = 0;

                List<Point> vertices = new List<Point>();

                for (int i = 0; i < count; i++)
                {
                    Point p1 = new Point(_coordinates[index++], _coordinates[index++]);
                    vertices.Add(p1);
                }

                _newLayer = new DamOverlay(vertices)
                {
                    UtmZone = _utmZone,
                    UtmNs = _utmNs
                };
            }

            // The overlay is reactivated on every Execute, including a redo.
            _newLayer.IsActive = true;

            _layersCollection.Insert(0, _newLayer);
            // TargetItem is set only here, once the layer exists.
            TargetItem = _newLayer;
            return true;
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
