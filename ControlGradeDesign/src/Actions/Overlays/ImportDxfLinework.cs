/*
 * Imports DXF linework as boundary, region or overlay layers and adds them to the layer collection
 * as one undoable action. Execute picks the importer from the layer type and passes on the
 * projection, UTM zone, hemisphere and the layer-splitting and polyline-as-polygon options. It
 * records the created layers so Undo can remove them. A private helper performs the same import
 * interactively: when a boundary or region importer reports validity errors, it asks the user
 * whether to retry with the checks off. A static method turns the reported error into message
 * text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using ControlOverlays;
using DotSpatial.Projections;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Overlays
{
    public class ImportDxfLinework : UndoableAction
    {
        /// <summary>
        /// The projection is passed to the importer but is not one of these scripted arguments.
        /// </summary>
        private static readonly string[] ARGUMENT_NAMES = new string[] { "layers", "layerType", "path", "utmZone", "utmZoneNs", "separateLayers", "attemptToImportPolyLinesAsPolygons" };
        protected LayerVariablesCollection _layersCollection;
        protected string _filename;
        protected ProjectionInfo _pi;
        protected int _utmZone;
        protected string _utmZoneNs;
        protected LayerType _layerType;
        protected bool _separateLayers;
        protected bool _attemptToImportPolyLinesAsPolygons;

        protected List<LayerVariables> _newLayers;

        public ImportDxfLinework(LayerVariablesCollection layersCollection, LayerType layerType, string path, ProjectionInfo pi, int utmZone, string utmZoneNs, bool separateLayers, bool attemptToImportPolyLinesAsPolygons)
        {
            if (layersCollection == null)
            {
                throw new ArgumentNullException("layersCollection");
            }
            _layersCollection = layersCollection;
            _filename = path;
            _pi = pi;
            _utmZone = utmZone;
            _utmZoneNs = utmZoneNs;
            _layerType = layerType;
            _separateLayers = separateLayers;
            _attemptToImportPolyLinesAsPolygons = attemptToImportPolyLinesAsPolygons;

            // The layer type is written into the script as its integer value.
            _Script = FormatScript(ARGUMENT_NAMES, layersCollection, (int)layerType, path, utmZone, utmZoneNs, separateLayers, attemptToImportPolyLinesAsPolygons);
            TargetCollection = _layersCollection;
        }

        public override bool Execute()
        {
            // This is only a starting value; the importers overwrite it through their out
            // parameter, and Execute does not read it afterwards.
            GeometryValidityErrors geometryValidityErrors = new GeometryValidityErrors();

            // Any layer type other than these three leaves _newLayers as it was, which is null on
            // a first run, so Execute returns false.
            switch (_layerType)
            {
                case LayerType.Boundary:
                    // The geometry-validity override is passed as false here; validity errors are
                    // not acted on in this path.
                    _newLayers = Import.ImportDxfAsBoundary(_filename, _pi, _utmZone, _utmZoneNs,
                        _separateLayers,
                        _attemptToImportPolyLinesAsPolygons, false,
                        out geometryValidityErrors);
                    break;

                case LayerType.Region:
                    _newLayers = Import.ImportDxfAsRegion(_filename, _pi, _utmZone, _utmZoneNs,
                        _separateLayers,
                        _attemptToImportPolyLinesAsPolygons, false,
                        out geometryValidityErrors);
                    break;

                case LayerType.Overlay:
                    // The overlay importer takes no splitting, polyline-as-polygon or validity
                    // options.
                    _newLayers = Import.ImportDxfAsOverlay(_filename, _pi, _utmZone, _utmZoneNs);
                    break;
            }

            // A null or empty result leaves the collection untouched.
            if(_newLayers == null || !_newLayers.Any())
            {
                return false;
            }
            // The layers are added with AddAll, and their IsActive flag is not set in this method,
            // unlike in the helper below.
            _layersCollection.AddAll(_newLayers);

            // TargetItem is set only when one layer was imported; with several it keeps its
            // previous value.
            if (_newLayers.CountIs(1))
            {
                TargetItem = _newLayers[0];
            }
            return true;
        }

        public override bool Undo()
        {
            // Removes exactly the layers recorded by the last Execute; layers added by other
            // actions are not touched.
            if (_newLayers != null)
            {
                foreach (LayerVariables layerVariables in _newLayers)
                {
                    _layersCollection.Remove(layerVariables);
                }
            }
            return true;
        }

        /// <summary>
        /// Reads _newLayers, which is null until an import has assigned it, so read this only after
        /// Execute. AsReadOnly returns a wrapper over the same list.
        /// </summary>
        public ReadOnlyCollection<LayerVariables> NewLayers
        {
            get { return _newLayers.AsReadOnly(); }
        }

        /// <summary>
        /// Imports with the given validity setting and shows any reported boundary or region error
        /// in an OK/Cancel box. On OK it calls itself with ignoreGeometryValidity set to true and
        /// returns that result. On Cancel it continues with whatever layers the first import
        /// returned.
        /// </summary>
        private bool importDxfAsBoundary(string path, ProjectionInfo pi, int utmZone, string utmNs, bool separateLayers, bool attemptToImportPolyLinesAsPolygons, bool ignoreGeometryValidity)
        {
            GeometryValidityErrors geometryValidityErrors;

            switch (_layerType)
            {
                case LayerType.Boundary:
                    _newLayers = Import.ImportDxfAsBoundary(path, pi, utmZone, utmNs, separateLayers, attemptToImportPolyLinesAsPolygons, ignoreGeometryValidity, out geometryValidityErrors);
                    if (geometryValidityErrors != GeometryValidityErrors.None && MessageBox.Show(getValidationErrorMessage(geometryValidityErrors) + " Do you want to proceed without geometry validity checks? (Weirdness may ensue).", "Merge Layers", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
                    {
                        return importDxfAsBoundary(path, pi, utmZone, utmNs, separateLayers, attemptToImportPolyLinesAsPolygons, true);
                    }
                    break;

                case LayerType.Region:
                    _newLayers = Import.ImportDxfAsRegion(path, pi, utmZone, utmNs, separateLayers, attemptToImportPolyLinesAsPolygons, ignoreGeometryValidity, out geometryValidityErrors);
                    if (geometryValidityErrors != GeometryValidityErrors.None && MessageBox.Show(getValidationErrorMessage(geometryValidityErrors) + " Do you want to proceed without geometry validity checks? (Weirdness may ensue).", "Merge Layers", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
                    {
                        // The retry keeps _layerType, so a region import is retried as a region
                        // even though it goes through the same method.
                        return importDxfAsBoundary(path, pi, utmZone, utmNs, separateLayers, attemptToImportPolyLinesAsPolygons, true);
                    }
                    break;

                case LayerType.Overlay:
                    _newLayers = Import.ImportDxfAsOverlay(path, pi, utmZone, utmNs);
                    break;
            }

            // From here the flow matches the other import actions. Each layer is activated and
            // inserted at index 0, so imported [A, B] leave the collection beginning B, A.
            if (_newLayers == null || _newLayers.Count == 0)
            {
                return false;
            }

            foreach (LayerVariables layerVariables in _newLayers)
            {
                layerVariables.IsActive = true;
                _layersCollection.Insert(0, layerVariables);
            }

            if (_newLayers.Count == 1)
            {
                TargetItem = _newLayers[0];
            }
            return true;
        }

        /// <summary>
        /// Maps a validity error to the sentence the helper places before its question. None gets a
        /// generic sentence, and any value not listed gives an empty string.
        /// </summary>
        private static string getValidationErrorMessage(GeometryValidityErrors geometryValidityErrors)
        {
            string issueDescription = "";
            switch (geometryValidityErrors)
            {
                case GeometryValidityErrors.None:
                    issueDescription = "The imported geometries are problematic because... we're not sure why because :-|";
                    break;
                case GeometryValidityErrors.SelfIntersection:
                    issueDescription = "there is some self intersection activity going on.";
                    break;
                case GeometryValidityErrors.Overlap:
                    issueDescription = "there is some overlap activity going on.";
                    break;
                case GeometryValidityErrors.InternalRing:
                    issueDescription = "We can see there are some issues with internal rings.";
                    break;
                case GeometryValidityErrors.Winding:
                    issueDescription = "We can see there are some issues with this data due to winding direction.";
                    break;
            }
            return issueDescription;
        }
    }
}
