/*
 * Creates a slope indicator layer at a base point with a heading, area size and UTM zone, and adds
 * it as the only newly selected, active top layer, with undo. The constructor checks both
 * collections and records the call as a script. Execute builds the indicator once and reuses that
 * instance on redo, while Undo removes it from the list.
 */
using System;
using System.Windows;
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Overlays
{
    public class CreateSlopeIndicator : UndoableAction
    {
        protected LayerVariablesCollection _layersCollection;
        protected LayerVariablesCollection _elevationsCollection;
        protected Point _basePoint;
        protected double _areaSize;
        protected double _heading;
        /// <summary>
        /// Zone number and hemisphere string are passed unchanged to the indicator.
        /// </summary>
        protected int _utmZone;
        protected string _utmZoneNs;
        /// <summary>
        /// Built on the first Execute unless assigned through NewLayer, then kept for redo.
        /// </summary>
        protected SlopeIndicator _newLayer;

        public CreateSlopeIndicator(LayerVariablesCollection layersCollection, LayerVariablesCollection elevationsCollection,
            double x, double y, double heading, double areaSize, int utmZone, string utmZoneNs)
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
            _basePoint = new Point(x, y);
            _areaSize = areaSize;
            _heading = heading;
            _utmZone = utmZone;
            _utmZoneNs = utmZoneNs;
            _Script = FormatScript(ARGUMENT_NAMES, new object[] { layersCollection, elevationsCollection, x, y, heading, areaSize, utmZone, utmZoneNs });
            // TargetItem is assigned in Execute, once the layer exists.
            TargetCollection = _layersCollection;
        }

        public override bool Execute()
        {
            // Only the first run, or a run with no assigned layer, builds a new indicator.
            if (_newLayer == null)
            {
                _newLayer = new SlopeIndicator(_elevationsCollection, _basePoint, _heading, _areaSize, _utmZone, _utmZoneNs);
            }
            _newLayer.IsActive = true;
            // The selection is cleared before the new layer is marked selected and inserted, so
            // the new layer is not deselected by this step.
            _layersCollection.ClearSelection();
            _newLayer.IsSelected = true;
            // Index 0 places the indicator first in the collection.
            _layersCollection.Insert(0, _newLayer);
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

        /// <summary>
        /// The setter swaps the layer that Execute inserts and Undo removes.
        /// </summary>
        public SlopeIndicator NewLayer
        {
            get { return _newLayer; }
            set { _newLayer = value; }
        }

        private static string[] ARGUMENT_NAMES = new string[] { "layers", "elevations", "x", "y", "heading", "areaSize", "utmZone", "utmZoneNs" };
    }
}
