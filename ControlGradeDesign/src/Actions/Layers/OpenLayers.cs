/*
 * Undoable action that loads layers from files and inserts them at the top of a layer collection.
 * Execute takes each filename with its paired layer index and branches on extension: tordara
 * rasters become elevation layers after their units are resolved, pctv files become boundary or
 * region layers, and accepted image formats become elevation layers through a resampling step.
 * Elevation layers go through insertLayer, which wraps them according to the open mode. Inserted
 * layers are recorded in _layersAdded, which Undo removes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using ControlGradeDesign.Actions.Surfaces;
using ControlLayerManagement.Models;
using CommonLib.HelperCode;
using GeoImageLib;
using MapLib;
using VelroRa.HelperCode;
using ScriptableActions;
using VectorStructures.Boundaries;
using VectorStructures.Helpers;

namespace ControlGradeDesign.Actions.Layers
{
    /// <summary>
    /// an Action that adds the layers loaded from the given files to a LayerVariablesCollection
    /// </summary>
    public class OpenLayers : UndoableAction
    {
        #region variables
        /// <summary>
        /// Names of the constructor arguments, in the order handed to FormatScript; all seven are
        /// passed there.
        /// </summary>
        private static readonly string[] ARGUMENT_NAMES = new[] { "layers", "filenames", "indexes", "openAs", "overlay", "utmZone", "utmZoneNs" };
        protected LayerVariablesCollection _layersCollection;
        /// <summary>
        /// Open mode read by insertLayer and the pctv branch: 0 keeps elevation layers, 1 wraps
        /// them as boundaries, and any other value as regions.
        /// </summary>
        protected int _openAs;
        /// <summary>
        /// Forced to true in the constructor whenever _openAs is not 0; only when false can tordara
        /// units be asked for and remembered.
        /// </summary>
        protected bool _overlay;
        protected int _utmZone;
        protected string _utmZoneNs;
        protected string[] _filenames;
        protected int[] _indexes;
        protected int _layerPosition;
        /// <summary>
        /// Layers inserted by Execute, in insertion order; Undo removes exactly these.
        /// </summary>
        protected List<LayerVariables> _layersAdded = new List<LayerVariables>();
        /// <summary>
        /// Units chosen per file path for .tordara files opened as design layers, so a reopened file
        /// reuses the earlier choice instead of asking again.
        /// </summary>
        protected Dictionary<string, string> _knownDataUnits = new Dictionary<string, string>();
        /// <summary>
        /// The last dataUnits that the user selected in the dialog.  Unlike the
        /// KnownDataUnits, this is persisted after the dialog is closed until the end of the program
        /// </summary>
        private static ControlGradeDesign.Actions.Surfaces.Units _lastSelectedUnits = ControlGradeDesign.Actions.Surfaces.Units.Meters;
        #endregion

        /// <summary>
        /// Initializes a new instance of the OpenLayers Action
        /// </summary>
        /// <param name="layersCollection">The topmost layer collection to add the layer</param>
        /// <param name="filenames">The file paths to load</param>
        /// <param name="indexes">The index of the layer to open within each file</param>
        /// <param name="openAs">0 for Surface, 1 for Boundary, 2 for Region</param>
        /// <param name="overlay">Whether surfaces are opened as overlays</param>
        /// <param name="utmZone">Utm zone used to georeferenced content like Image or Boundaries</param>
        /// <param name="utmZoneNs">Utm NS variable used to georeferenced content like Image or Boundaries</param>
        /// <exception cref="ArgumentNullException"></exception>
        public OpenLayers(
            LayerVariablesCollection layersCollection,
            string[] filenames,
            int[] indexes,
            int openAs,
            bool overlay,
            int utmZone,
            string utmZoneNs)
        {
            if (layersCollection is null) { throw new ArgumentNullException(nameof(layersCollection)); }
            if (filenames is null) { throw new ArgumentNullException(nameof(filenames)); }
            if (indexes is null) { throw new ArgumentNullException(nameof(indexes)); }

            _layersCollection = layersCollection;
            _filenames = filenames;
            _indexes = indexes;
            _openAs = openAs;
            _overlay = overlay;
            _utmZone = utmZone;
            _utmZoneNs = utmZoneNs;

            // Boundary and region modes always count as overlays, which suppresses the units
            // dialog and the remembered-units update for tordara files; the script below still
            // records the caller's overlay argument.
            if (_openAs != 0) { _overlay = true; }

            _Script =
                FormatScript(ARGUMENT_NAMES,
                             layersCollection,
                             filenames,
                             indexes,
                             openAs,
                             overlay,
                             utmZone,
                             utmZoneNs);
            TargetCollection = _layersCollection;
        }

        /// <summary>
        /// Open the given files and add them as layers
        /// </summary>
        /// <returns>true when completed</returns>
        public override bool Execute()
        {
            var completed = false;

            // filenames and indexes are paired by position, so indexes needs at least as many
            // entries as filenames.
            for (int f = 0; f < _filenames.Length; ++f)
            {
                string filename = _filenames[f];
                int index = _indexes[f];

                FileInfo fileInfo = new FileInfo(filename);
                // A missing file stops the whole run; layers already inserted for earlier files
                // stay, and the return value says whether there were any.
                if (!fileInfo.Exists)
                {
                    MessageBoxHelper.Show("File not found");
                    return completed;
                }

                // 200 * 1024 * 1024 is 209,715,200 bytes; larger files need a Yes from the user,
                // and any other answer ends the run like a missing file.
                if (fileInfo.Length > (200 * 1024 * 1024))
                {
                    if (MessageBoxResult.Yes != MessageBox.Show(Path.GetFileName(filename) + " is rather large and may cause performance issues. If possible, use a more focused or lower resolution image. Are you sure you wish to proceed?", "That's a rather large file", MessageBoxButton.YesNo))
                    {
                        return completed;
                    }
                }

                if (Path.GetExtension(filename).ToUpperInvariant() == ".TORDARA")
                {
                    // knownDataUnits stays null when this path has no remembered units, which lets
                    // the loader ask the user.
                    _knownDataUnits.TryGetValue(filename, out var knownDataUnits);
                    string displayName;
                    RasterStore rasterStore;
                    string dataUnits;
                    (displayName, rasterStore, dataUnits, knownDataUnits) = loadRasterStoreFromTordara(filename, index, knownDataUnits, _overlay);

                    if (!_overlay)
                    {
                        //update KDU with user selection (and only update if setting as a TRUE design layer
                        _knownDataUnits.Remove(filename);
                        // Remove then Add replaces any earlier entry for the same path, since Add
                        // alone would throw on a duplicate key.
                        _knownDataUnits.Add(filename, knownDataUnits);
                    }

                    //create an elevation layervariables to assist
                    var layer = new ElevationLayerVariables(rasterStore)
                    {
                        SourceFile = filename,
                        DisplayName = displayName,
                        DataUnits = dataUnits
                    };

                    insertLayer(layer);
                    completed = true;
                }
                else if (Path.GetExtension(filename).ToUpperInvariant() == ".PCTV")
                {
                    // loadBoundaryFromFile returns null when the import fails or finds no
                    // boundary; such a file is reported and skipped.
                    MultiBoundary multiBoundary = loadBoundaryFromFile(filename);
                    if (multiBoundary is null)
                    {
                        MessageBox.Show("No boundary could be loaded from " + Path.GetFileName(filename));
                        // continue moves on to the next file instead of ending the run as the
                        // missing-file case does.
                        continue;
                    }

                    BoundaryLayerVariables boundary = new BoundaryLayerVariables
                    {
                        MultiBoundary = multiBoundary,
                        SourceFile = filename,
                        DisplayName = multiBoundary.BoundaryName,
                    };

                    // Pctv boundaries skip insertLayer, so modes 0 and 1 both add a plain boundary
                    // here; only mode 2 wraps it as a region.
                    if (_openAs == 2)
                    {
                        var region = new RegionLayerVariables(boundary);

                        _layersAdded.Add(region);
                        // Inserting at index 0 puts each new layer on top, so with several files
                        // the last one processed ends up first.
                        _layersCollection.Insert(0, region);
                        region.IsActive = true;
                    }
                    else
                    {
                        _layersAdded.Add(boundary);
                        _layersCollection.Insert(0, boundary);
                        boundary.IsActive = true;
                    }
                    completed = true;
                }
                else if (GeoImageFactory.AcceptedImageExtensions.Contains(Path.GetExtension(filename).ToLowerInvariant()))
                {
                    try
                    {
                        // One file may yield several georeferenced images; the UTM zone values
                        // from the constructor are handed to the factory.
                        var geoImageEnumerable = GeoImageFactory.Create(filename, _utmZone, _utmZoneNs);

                        // All images are converted before any is inserted, so a conversion that
                        // throws one of the caught exceptions leaves none of this file's images in
                        // the collection.
                        var imageLayers = new List<ElevationLayerVariables>();
                        foreach (GeoImage geoImage in geoImageEnumerable)
                        {
                            var elevations = GeoImage2ElevationLayerVariables(geoImage, filename);
                            imageLayers.Add(elevations);
                        }
                        foreach (var elevations in imageLayers)
                        {
                            insertLayer(elevations);
                            completed = true;
                        }
                    }
                    catch (Exception ex) when (ex is OverflowException || ex is OutOfMemoryException)
                    {
                        MessageBox.Show(ex.Message);
                    }
                }
                else
                {
                    MessageBox.Show("Unknown file format");
                }



            }
            return completed;
        }

        /// <summary>
        /// Convert a geoimage to an elevation layer variables
        /// </summary>
        /// <param name="geoImage"></param>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static ElevationLayerVariables GeoImage2ElevationLayerVariables(GeoImage geoImage, string filename)
        {
            // The source cell size is the mean ground size per pixel across both axes: an extent
            // 1000 wide over 500 pixels and 600 high over 200 pixels gives (2 + 3) / 2 = 2.5.
            var meanGridSize = (geoImage.Extent.Width / geoImage.Bitmap.PixelWidth + geoImage.Extent.Height / geoImage.Bitmap.PixelHeight) / 2;
            // That mean is snapped to the nearest cell size GridHelpers accepts, and the extent is
            // then adjusted to fit the snapped size.
            double gridCellSize = GridHelpers.GetNearestAcceptableGridCellSize(meanGridSize, true);
            var newExtent = GridHelpers.GetAcceptableEnvelopeBasedonEnvelope(geoImage.Extent, gridCellSize);

            // The bitmap is resampled from its original extent onto the adjusted grid before
            // becoming a raster store tagged with the image's own UTM zone.
            var resizedBitmap = geoImage.Bitmap.Resize(geoImage.Extent, gridCellSize, newExtent);
            var elevations = new ElevationLayerVariables(resizedBitmap.ToRasterStore(newExtent, geoImage.UtmZone, geoImage.UtmNS))
            {
                SourceFile = filename,
                DisplayName = geoImage.Name,
            };
            return elevations;
        }

        /// <summary>
        /// Mode 0 adds the elevation layer itself, mode 1 wraps it in a boundary and any other mode
        /// in a region; whichever layer results is recorded in _layersAdded, placed at index 0 and
        /// made active.
        /// </summary>
        private void insertLayer(ElevationLayerVariables elevations)
        {
            if (_openAs == 0)
            {
                // Overlay only changes the surface type in mode 0, the one mode where _overlay can
                // still be false.
                if (_overlay) { elevations.SurfaceType = SurfaceType.OverlaySurface; }

                _layersAdded.Add(elevations);
                _layersCollection.Insert(0, elevations);
                elevations.IsActive = true;
            }
            else if (_openAs == 1)
            {
                BoundaryLayerVariables boundary = new BoundaryLayerVariables(elevations);
                _layersAdded.Add(boundary);
                _layersCollection.Insert(0, boundary);
                boundary.IsActive = true;
            }
            else
            {
                RegionLayerVariables region = new RegionLayerVariables(elevations);

                _layersAdded.Add(region);
                _layersCollection.Insert(0, region);
                region.IsActive = true;
            }
        }

        #region IAction methods

        /// <summary>
        /// Undo the Execute() method
        /// </summary>
        /// <returns>true when undo is complete</returns>
        public override bool Undo()
        {
            // Returns false when Execute added nothing; otherwise removes each recorded layer from
            // the collection wherever it now sits.
            if (_layersAdded.Count == 0) { return false; }

            foreach (var layerVariables in _layersAdded)
            {
                _layersCollection.Remove(layerVariables);
            }
            return true;
        }
        #endregion

        /// <summary>
        /// Convert a tordara file into a raster store
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="index"></param>
        /// <param name="knownDataUnits"></param>
        /// <param name="overlay"></param>
        /// <returns></returns>
        private Tuple<string, RasterStore, string, string> loadRasterStoreFromTordara(string filename, int index, string knownDataUnits = null, bool overlay = false)
        {
            // The index chosen for this file selects one entry of the file's layer list, which is
            // cast to a tordara preview; an empty list throws, and Execute does not catch that
            // exception.
            List<ILayerPreviewInfo> availableLayers = TordaraLayerList.GetAllLayers(filename);
            if (availableLayers is null || availableLayers.Count == 0) { throw new Exception("No layers were available in the tordara file! " + filename); }

            TordaraLayerPreviewInfo availableLayer = (TordaraLayerPreviewInfo)availableLayers[index];

            //load the data from the file
            RasterStore rasterStore = TordaraRead.GetRasterStoreFromTordara(availableLayer, out string message);

            // A non-empty message from the reader is treated as failure and thrown.
            if (!string.IsNullOrEmpty(message)) { throw new Exception(message); }
            string displayName = availableLayer.FieldName + ": " + availableLayer.LayerDisplayName;

            // Units are compared upper-cased, so 'feet' and 'FEET' match; a missing value becomes
            // an empty string.
            string dataUnits = (rasterStore.DataUnits ?? string.Empty).ToUpperInvariant();

            // Unknown units on a design layer come from the remembered value for this file or else
            // from a dialog preset to the last choice; the answer becomes 'METERS' or 'FEET' and
            // is returned so Execute can remember it.
            if (dataUnits == "UNKNOWN" && !overlay)
            {
                if (string.IsNullOrEmpty(knownDataUnits))
                {
                    // Set-up Units.
                    ElevationUnitsWindow elevationUnitsWindow = new ElevationUnitsWindow(displayName) { DataUnits = _lastSelectedUnits };
                    elevationUnitsWindow.ShowDialog();
                    knownDataUnits = elevationUnitsWindow.DataUnits == ControlGradeDesign.Actions.Surfaces.Units.Meters ? "METERS" : "FEET";
                    _lastSelectedUnits = elevationUnitsWindow.DataUnits;
                }

                dataUnits = knownDataUnits;
            }

            // A categorical overlay gets the label 'Categorical' with no conversion; feet data is
            // converted in place and relabelled meters; metres spellings and any still-unknown
            // value become 'METERS'; other labels pass through unchanged. Example: a
            // non-categorical overlay whose file says 'feet' is still converted to meters.
            if (overlay && rasterStore.RasterDataType == RasterDataTypes.Categorical)
            {
                dataUnits = RasterDataTypes.Categorical.ToString();
            }
            else if (dataUnits == "FEET")
            {
                ElevationLayerVariables.ConvertToMeters(rasterStore, dataUnits);
                dataUnits = "METERS";
            }
            else if (dataUnits == "METERS" || dataUnits == "METRES" || dataUnits == "UNKNOWN")
            {
                dataUnits = "METERS";
            }

            // The fourth item is the units value to remember, which stays null when no dialog was
            // needed and nothing was remembered.
            return Tuple.Create(displayName, rasterStore, dataUnits, knownDataUnits);
        }

        /// <summary>
        /// Extract a boundary from a file
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private MultiBoundary loadBoundaryFromFile(string path)
        {
            // Kml files keep the first imported boundary as is, provided the import reports an
            // empty error message and at least one boundary.
            if (Path.GetExtension(path).ToUpperInvariant() == ".KML")
            {
                BoundaryImportResult boundaryImportResult = BoundaryImportHelpers.ImportBoundariesAsKmx(path);
                if (boundaryImportResult.ErrorMessage.Length == 0 && boundaryImportResult.Boundaries.Count > 0)
                {
                    return boundaryImportResult.Boundaries[0];
                }
            }
            else if (Path.GetExtension(path).ToUpperInvariant() == ".PCTV")
            {
                // For pctv files the first boundary is renamed from the file's first layer preview
                // as 'field: layer', and the names of its inner boundaries are cleared.
                List<ILayerPreviewInfo> layerPreviewInfos = PctvLayerList.GetAllLayers(path);
                var pctvFile = BoundaryImportHelpers.ImportBoundariesAsPctv(path);
                if (pctvFile.ErrorMessage.Length == 0 && pctvFile.Boundaries.Count > 0)
                {
                    MultiBoundary boundary = pctvFile.Boundaries[0];
                    boundary.BoundaryName = layerPreviewInfos[0].FieldName + ": " + layerPreviewInfos[0].LayerName;
                    if (boundary.Boundaries != null)
                    {
                        foreach (var b in boundary.Boundaries)
                        {
                            b.BoundaryName = string.Empty;
                        }
                    }
                    return boundary;
                }
            }
            // Null covers any other extension and any failed or empty import; Execute reports it
            // and skips the file.
            return null;
        }
    }
}
