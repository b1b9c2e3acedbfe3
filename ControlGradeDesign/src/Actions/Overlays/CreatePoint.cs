using System;
using System.Collections.Generic;
using System.Windows;
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Overlays
{
    /// <summary>
    /// Undoable action that builds a point overlay holding one labelled point and puts it at the top of the layer list.
    /// </summary>
    public class CreatePoint : UndoableAction
    {
        private static readonly string[] ARGUMENT_NAMES = new string[] { "layers", "x", "y", "value", "label", "utmZone", "utmNs" };
        protected LayerVariablesCollection _layersCollection;
        private Point _location;
        private double _value;
        private string _label;
        private int _utmZone;
        private string _utmNs;
        protected PointOverlay _newLayer;

        public CreatePoint(LayerVariablesCollection layersCollection, double x, double y, double value, string label, int utmZone, string utmNs)
        {
            if (layersCollection == null)
            {
                throw new ArgumentNullException("layersCollection");
            }

            _layersCollection = layersCollection;
            _location = new Point(x, y);
            _value = value;
            _label = label;
            _utmZone = utmZone;
            _utmNs = utmNs;
            _Script = FormatScript(ARGUMENT_NAMES, new object[] { layersCollection, x, y, value, label, utmZone, utmNs });
            TargetCollection = _layersCollection;
        }

        /// <summary>
        /// A caller may supply the layer it drew; Execute then inserts it instead of building one.
        /// </summary>
        public PointOverlay NewLayer
        {
            get { return _newLayer; }
            set { _newLayer = value; }
        }

        public override bool Execute()
        {
            // Built only once, so a redo reinserts the same instance that Undo removed.
            if (_newLayer == null)
            {
                _newLayer = new PointOverlay(_location, _value, _label, _utmZone, _utmNs);
            }

            _newLayer.IsActive = true;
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
    }
}
