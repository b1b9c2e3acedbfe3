/*
 * Merges the linework of the currently selected layers into one new polyline overlay, placed at
 * the front of the layer collection. Each selected layer contributes its paths if it can both
 * export linework and is a geometry layer. The first contributor creates the overlay and fixes its
 * UTM zone, hemisphere and display name, and later contributors are appended to it. Undo removes
 * the overlay.
 */
using System;
using System.Linq;
using System.Windows;
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using MapLib;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Overlays
{
    public class CreateMergedPolylineFromOverlays : UndoableAction
    {
        protected LayerVariablesCollection _layersCollection;
        protected string _displayName;

        protected PolylineOverlay _newLayer;
        private static readonly string[] ARGUMENT_NAMES = new string[] { "layers", "displayName" };

        public CreateMergedPolylineFromOverlays(LayerVariablesCollection layersCollection, string displayName)
        {
            if (layersCollection == null)
            {
                throw new ArgumentNullException("layersCollection");
            }
            _layersCollection = layersCollection;
            _displayName = displayName;
            _Script = FormatScript(ARGUMENT_NAMES, layersCollection, displayName);
            TargetCollection = _layersCollection;
        }

        public override bool Execute()
        {
            // At least two layers must be selected. With one or none, Execute returns false and
            // nothing changes.
            if (_layersCollection.GetSelected().Count <= 1)
            {
                return false;
            }

            // Reset so that each Execute, including a redo, rebuilds the overlay from the
            // selection as it is at that moment.
            _newLayer = null;

            foreach (LayerVariables layer in _layersCollection.GetSelected())
            {
                IExportAsLinework exportLayer = layer as IExportAsLinework;
                if (exportLayer != null)
                {
                    IGeometryLayer geometryLayer = layer as IGeometryLayer;
                    if (geometryLayer != null)
                    {
                        var lineWorkPaths = exportLayer.ExportAsLinework();

                        if (lineWorkPaths != null)
                        {
                            // Each exported path becomes one list of points, so a layer with
                            // several paths gives a multi-part polyline.
                            PolylineOverlay newLayer = new PolylineOverlay(lineWorkPaths.Select(l => l.Path.Select(p => p.ToPoint()).ToList()).ToList());
                            if (_newLayer == null)
                            {
                                // Zone and hemisphere come from the first contributing layer only.
                                // Later layers are appended without any reprojection in this
                                // method.
                                newLayer.UtmZone = geometryLayer.UtmZone;
                                newLayer.UtmNs = geometryLayer.UtmNs;
                                newLayer.ShowAngles = false;
                                newLayer.ShowDistances = false;
                                newLayer.ShowDistances = false;
                                newLayer.DisplayName = _displayName;

                                _newLayer = newLayer;
                            }
                            else
                            {
                                _newLayer.AddPolylines(newLayer);
                            }
                        }
                    }
                }
            }

            // Returns false if nothing was exported or the result has no vertices; in that case
            // the overlay is not inserted.
            if (_newLayer == null || _newLayer.Vertices.Count == 0)
            {
                return false;
            }

            _newLayer.IsActive = true;

            _layersCollection.Insert(0, _newLayer);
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
