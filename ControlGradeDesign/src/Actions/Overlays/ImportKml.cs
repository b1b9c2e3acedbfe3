/*
 * Imports a KML file as boundary, region or overlay layers, inserts them at the top of the layer
 * list and can remove them again on undo. The constructor stores the path, UTM zone, layer type
 * and separate-layers flag and records the call as a script. Execute hands off to
 * importKmlAsBoundary, which handles all three types despite its name. For boundaries and regions,
 * a geometry validity problem brings up an OK/Cancel prompt, and OK repeats the import with
 * validity checks turned off. getValidationErrorMessage turns the reported error into the prompt
 * text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel; using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using ControlOverlays;
using ScriptableActions;
using System.Windows;


namespace ControlGradeDesign.Actions.Overlays
{
    public class ImportKml : UndoableAction
    {
        protected LayerVariablesCollection _layersCollection;
        protected string _shapeFile;
        protected int _utmZone;
        protected string _utmZoneNs;
        protected LayerType _layerType;
        /// <summary>
        /// Passed to the boundary and region imports; the overlay import does not take it.
        /// </summary>
        protected bool _separateLayers;

        /// <summary>
        /// Layers from the latest import. Undo removes exactly these, and NewLayers exposes them.
        /// </summary>
        protected List<LayerVariables> _newLayers;
        

        public ImportKml(LayerVariablesCollection layersCollection, int layerType, string path, int utmZone, string utmZoneNs, bool separateLayers)
        {
            if (layersCollection == null)
            {
                throw new ArgumentNullException("layersCollection");
            }
            _layersCollection = layersCollection;
            _shapeFile = path;
            _utmZone = utmZone;
            _utmZoneNs = utmZoneNs;
            _layerType = (LayerType)layerType;
            _separateLayers = separateLayers;
            _Script = FormatScript(ARGUMENT_NAMES, new object[] { layersCollection, layerType, path, utmZone, utmZoneNs, separateLayers });
            TargetCollection = _layersCollection;
        }

        public override bool Execute()
        {
            // The first attempt always keeps validity checks on; only a confirmed prompt turns
            // them off.
            return importKmlAsBoundary(_shapeFile, _utmZone, _utmZoneNs, _separateLayers, false);
        }
        
        public override bool Undo()
        {
            if (_newLayers != null)
            {
                foreach (LayerVariables layer in _newLayers)
                {
                    _layersCollection.Remove(layer);
                }
            }
            return true;
        }

        public ReadOnlyCollection<LayerVariables> NewLayers
        {
            get { return _newLayers.AsReadOnly(); }
        }

        /// <summary>
        /// Runs the import for the current layer type, inserts the results and reports whether any
        /// layer was added. When called again from the prompt, the nested call's result becomes the
        /// result of the outer call.
        /// </summary>
        private bool importKmlAsBoundary(string path, int utmZone, string utmNs, bool separateLayers, bool ignoreGeometryValidity)
        {
            GeometryValidityErrors geometryValidityErrors;

            switch (_layerType)
            {
                case LayerType.Boundary:
                    {
                        // The importer reports validity problems through the out value and returns
                        // a layer list.
                        _newLayers = Import.ImportKmlAsBoundary(path, utmZone, utmNs, separateLayers, ignoreGeometryValidity, out geometryValidityErrors);
                        // The prompt appears only when an error is reported. Cancel breaks out and
                        // the layers already returned are still inserted if there are any.
                        if (geometryValidityErrors != GeometryValidityErrors.None &&
                            MessageBox.Show(getValidationErrorMessage(geometryValidityErrors) + " Do you want to proceed without geometry validity checks? (Weirdness may ensue).", "Merge Layers", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk) == MessageBoxResult.OK)
                            return importKmlAsBoundary(path, utmZone, utmNs, separateLayers, true);
                        break;
                    }
                case LayerType.Region:
                {
                    _newLayers = Import.ImportKmlAsRegion(path, utmZone, utmNs, separateLayers, ignoreGeometryValidity, out geometryValidityErrors);
                    // Same prompt and retry as for boundaries, with a different caption.
                    if (geometryValidityErrors != GeometryValidityErrors.None &&
                        MessageBox.Show(getValidationErrorMessage(geometryValidityErrors) + " Do you want to proceed without geometry validity checks? (Weirdness may ensue).", "Import Layers", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk) == MessageBoxResult.OK)
                        return importKmlAsBoundary(path, utmZone, utmNs, separateLayers, true);
                    break;
                }
                case LayerType.Overlay:
                    // Overlay imports take neither the separate-layers flag nor validity checks,
                    // so no prompt appears for them.
                    _newLayers = Import.ImportKmlAsOverlay(path, utmZone, utmNs);
                    break;
            }

            // An empty or missing result adds nothing and makes Execute return false.
            if (_newLayers == null || _newLayers.Count == 0)
                return false;

            foreach (LayerVariables newlayer in _newLayers)
            {
                newlayer.IsActive = true;
                // Inserting each at index 0 reverses the list order in the collection. Example:
                // [A, B, C] ends up as C, B, A at the top.
                _layersCollection.Insert(0, newlayer);
            }

            // A target item is set only for a single imported layer.
            if (_newLayers.Count == 1)
                TargetItem = _newLayers[0];
            return true;
        }

        
        /// <summary>
        /// Maps a validity error to the sentence shown before the proceed question. Values without
        /// a case return an empty string.
        /// </summary>
        public static string getValidationErrorMessage(GeometryValidityErrors geometryValidityErrors)
        {

            string errorMsg = "";
            switch (geometryValidityErrors)
            {
                case GeometryValidityErrors.None:
                    // None is given a generic message, although the import code in this class
                    // prompts only when the error is not None.
                    errorMsg = "The imported geometries are problematic because... we're not sure why because :-|";
                    break;
                case GeometryValidityErrors.SelfIntersection:
                    errorMsg = "The imported geometries are problematic because there is some self intersection activity going on.";
                    break;
                case GeometryValidityErrors.Overlap:
                    errorMsg = "The imported geometries are problematic because there is some overlap activity going on.";
                    break;
                case GeometryValidityErrors.InternalRing:
                    errorMsg = "We can see there are some issues with internal rings.";
                    break;
                case GeometryValidityErrors.Winding:
                    errorMsg = "We can see there are some issues with this data due to winding direction.";
                    break;
                case GeometryValidityErrors.InvalidPoints:
                    errorMsg = "The imported geometries are problematic because there are some invalid points.";
                    break;
                case GeometryValidityErrors.EmptyPolygon:
					errorMsg = "The imported geometries are problematic because there are some empty polygons.";
					break;
            }
            return errorMsg;
        }
    
private static string[] ARGUMENT_NAMES = new string[] { "layers", "layerType", "path", "utmZone", "utmZoneNs", "separateLayers" };

    }
}
