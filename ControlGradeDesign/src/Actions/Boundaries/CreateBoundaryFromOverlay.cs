/*
 * Turns a polygon, dam or circle overlay into one or more new boundary layers, as an undoable
 * action. Execute collects point lists from the overlay: one per polygon index, the dam vertices,
 * or the circle points from GetCirclePoints(1D). It builds a boundary layer from each list that
 * has more than two points and inserts each one at the front of the collection. The layers it
 * added are kept in _layersAdded, which Undo walks to remove them again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ControlLayerManagement.Models;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Boundaries
{
    public class CreateBoundaryFromOverlay : UndoableAction
    {
        static string[] ARGUMENT_NAMES = new[] { "layers", "overlay", "utmZone", "utmNs" };
        protected LayerVariablesCollection _boundaryCollection = null;
        protected LayerVariables _layer = null;
        int _utmZone;
        string _utmNs;
        private List<LayerVariables> _layersAdded = new List<LayerVariables>();

        public CreateBoundaryFromOverlay(LayerVariablesCollection boundaryCollection, LayerVariables overlay, int utmZone, string utmNs)
        {
            if (boundaryCollection == null)
            {
                throw new ArgumentNullException("boundaryCollection");
            }

            if (overlay == null)
            {
                throw new ArgumentNullException("overlay");
            }

            // Any other overlay type is refused at construction, so the switch in Execute has a
            // case for every type that passes this check.
            if (!(overlay is ControlOverlays.Models.PolygonOverlay) && !(overlay is ControlOverlays.Models.DamOverlay) && !(overlay is ControlOverlays.Models.CircleOverlay))
            {
                throw new ArgumentException("Boundary can only be created from Polygon or Circle overlays.", "overlay");
            }

            if (string.IsNullOrEmpty(utmNs))
            {
                utmNs = "S";
            }

            _boundaryCollection = boundaryCollection;
            _layer = overlay;
            _utmZone = utmZone;
            _utmNs = utmNs;

            _Script = FormatScript(ARGUMENT_NAMES, new object[] { boundaryCollection, overlay, utmZone, utmNs });

            TargetCollection = _boundaryCollection;
        }

        /// <summary>
        /// Execute the action
        /// </summary>
        /// <returns>true, if the action is completed</returns>
        public override bool Execute()
        {
            List<List<Point>> polygons = new List<List<Point>>();

            switch (_layer)
            {
                case ControlOverlays.Models.DamOverlay polygonOverlay:
                    polygons.Add(polygonOverlay.Vertices);
                    break;
                case ControlOverlays.Models.PolygonOverlay polygonOverlay:
                    for (int i = 0; i < polygonOverlay.PolygonIndices.Count; i++)
                    {
                        polygons.Add(polygonOverlay.GetPolygonPoints(i));
                    }

                    break;
                case ControlOverlays.Models.CircleOverlay circleOverlay:
                    polygons.Add(circleOverlay.GetCirclePoints(1D).ToList());
                    break;
            }

            // Cleared so that Undo after a repeated Execute removes only the layers from this run.
            _layersAdded.Clear();
            int created = 0;
            // Lists with two or fewer points are skipped here but are still counted in
            // polygons.Count.
            foreach (var polygon in polygons.Where(p => p.Count > 2))
            {
                BoundaryLayerVariables boundaryLayer = BoundaryLayerVariables.Create(polygon);
                if (boundaryLayer != null)
                {
                    boundaryLayer.UtmZone = _utmZone;
                    boundaryLayer.UtmNs = _utmNs;
                    boundaryLayer.IsActive = true;
                    _layersAdded.Add(boundaryLayer);
                    // Inserting at index 0 puts each new layer first, so with several polygons the
                    // last one created ends up at the top.
                    _boundaryCollection.Insert(0, boundaryLayer);
                    created++;
                }
            }

            // Succeeds only if every collected list produced a layer. For example, with three
            // lists where one has two points, created is at most 2 and this returns false. The
            // layers already inserted stay in the collection and in _layersAdded for Undo.
            return created == polygons.Count;
        }

        /// <summary>
        /// Undo the action
        /// </summary>
        /// <returns>true, if the action is undone</returns>
        public override bool Undo()
        {
            foreach (LayerVariables layerAdded in _layersAdded)
            {
                _boundaryCollection.Remove(layerAdded);
            }

            return true;
        }
    }
}
