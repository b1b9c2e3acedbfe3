using System;
using System.Collections.Generic;
using System.Windows;
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Overlays
{
    /// <summary>
    /// Undoable action that builds an AB lines overlay from points A and B and the swath layout and puts it at the top of the layer list.
    /// </summary>
    public class CreateABLines : UndoableAction
    {
        private static readonly string[] ARGUMENT_NAMES = new string[] { "layers", "ax", "ay", "bx", "by", "swathWidth", "areaLength", "areaWidth", "utmZone", "utmNs" };
        protected LayerVariablesCollection _layersCollection;
        private Point _pointA;
        private Point _pointB;
        private double _swathWidth;
        private double _areaLength;
        private double _areaWidth;
        private int _utmZone;
        private string _utmNs;
        protected ABLinesOverlay _newLayer;

        public CreateABLines(LayerVariablesCollection layersCollection, double ax, double ay, double bx, double by, double swathWidth, double areaLength, double areaWidth, int utmZone, string utmNs)
        {
            if (layersCollection == null)
            {
                throw new ArgumentNullException("layersCollection");
            }

            _layersCollection = layersCollection;
            _pointA = new Point(ax, ay);
            _pointB = new Point(bx, by);
            _swathWidth = swathWidth;
            _areaLength = areaLength;
            _areaWidth = areaWidth;
            _utmZone = utmZone;
            _utmNs = utmNs;
            _Script = FormatScript(ARGUMENT_NAMES, new object[] { layersCollection, ax, ay, bx, by, swathWidth, areaLength, areaWidth, utmZone, utmNs });
            TargetCollection = _layersCollection;
        }

        /// <summary>
        /// A caller may supply the layer it drew; Execute then inserts it instead of building one.
        /// </summary>
        public ABLinesOverlay NewLayer
        {
            get { return _newLayer; }
            set { _newLayer = value; }
        }

        public override bool Execute()
        {
            // Built only once, so a redo reinserts the same instance that Undo removed.
            if (_newLayer == null)
            {
                _newLayer = new ABLinesOverlay(_pointA, _pointB, _swathWidth, _areaLength, _areaWidth, _utmZone, _utmNs);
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
