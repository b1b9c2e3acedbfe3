/*
 * Builds the list of map layers to export, checks that list against the chosen file format, and
 * writes surfaces, linework and markers out in several grid and vector formats. A view adds layers
 * through AddToList, removes them with RemoveFromList or ClearList, and changes FileType; each of
 * these ends in checkData, which sets CanExport and Warning. The static save methods first pass
 * their grids through NormalizeElevationGrids, which gives the elevation, design and cut/fill
 * grids one cell size and one footprint and derives a missing grid from the other two. The CSV,
 * shapefile and TCI writers then walk those aligned grids cell by cell.
 */
using CommonLib.HelperCode;
using ControlGradeDesign.HelperCode;
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using DotSpatial.Projections;
using g3;
using MapLib;
using static MapLib.TCI;
using Mapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using TrimbleDotGpsLib;
using GradeDesignProjectVariables;
using System.Collections.ObjectModel;
using static NGettext.Wpf.Translation;

namespace ControlGradeDesign
{
    /// <summary>
    /// Holds the export list and the chosen format as bindable state for the view, and exposes the
    /// static writers that do the actual saving.
    /// </summary>
    public class ExportControlFileModel : NotifyPropertyChanged
    {
        /// <summary>
        /// Two surfaces count as overlapping only when ElevationLayerVariables.CalculateOverlapArea
        /// returns at least this value for their grid layers; anything smaller gives the "do not
        /// overlap" warning.
        /// </summary>
        public const double MINIMUM_OVERLAP_THRESHOLD = 16;

        private MapControl _mapControl = null;
        private ProjectVariables _projVars = null;
        private bool _canExport = false;
        private BusyStatus _busyStatus = null;
        private bool _interpolateLines = false;
        private double _interpolationMeters = 1;
        /// <summary>
        /// Every item in the list is judged against this format, so changing it re-runs checkData
        /// and can flip items between exportable and not.
        /// </summary>
        private ExportFileType _fileType = ExportFileType.FieldLevelXML;
        private ObservableCollection<Wrapper> _list = new ObservableCollection<Wrapper>();

        /// <summary>
        /// Raises StartingHint as well, because the hint text is derived from the format; checkData
        /// runs only when setValue reports that the value actually changed.
        /// </summary>
        public ExportFileType FileType { get => _fileType; set { if (setValue(ref _fileType, value, nameof(FileType), nameof(StartingHint))) checkData(); } }
        /// <summary>
        /// Replacing the whole collection raises List but does not run checkData, so CanExport and
        /// Warning keep their old values until the next add, remove, clear or format change.
        /// </summary>
        public ObservableCollection<Wrapper> List { get => _list; set { _list = value; onPropertyChanged(nameof(List)); } }

        public MapControl MapControl { get => _mapControl; set { _mapControl = value; onPropertyChanged(nameof(MapControl)); } }

        public ProjectVariables ProjVars { get => _projVars; set { if (_projVars == value) return; _projVars = value; onPropertyChanged(nameof(ProjVars)); } }

        /// <summary>
        /// The global DisallowSave flag overrides whatever checkData decided, so CanExport can read
        /// false even when the list is complete.
        /// </summary>
        public bool CanExport { get { return !GlobalProperties.DisallowSave && _canExport; } private set => _canExport = value; }

        public string Warning { get; private set; }

        /// <summary>
        /// Created on first read, so a binding never sees null even if nothing was ever assigned.
        /// </summary>
        public BusyStatus BusyStatus { get => _busyStatus ?? (_busyStatus = new BusyStatus()); set { _busyStatus = value; onPropertyChanged(nameof(BusyStatus)); } }

        [Cache(true)] public bool InterpolateLines { get => _interpolateLines; set => setValue(ref _interpolateLines, value); }
        [Cache(2.0)] public double InterpolationMeters { get => _interpolationMeters; set => setValue(ref _interpolationMeters, value); }


        /// <summary>
        /// The CSV hint reads the current length unit each time it is evaluated; the text is only
        /// refreshed when FileType raises a change for this property.
        /// </summary>
        public string StartingHint => FileType switch
        {
            ExportFileType.DotGPS => "Drag MB marker, design surface, base surface (optional) and difference surface (optional) from 'Surfaces' tab into this area. We also accept drains, linework and markers.",
            ExportFileType.SHP => "Drag design surface, base surface (optional) and difference surface (optional) from 'Surfaces' tab into this area.",
            ExportFileType.CSV => $"Drag design surface, base surface (optional) and difference surface (optional) from 'Surfaces' tab into this area.\n(Elevation unit: {Units.CurrentLengthUnitAbbreviation()})",
            ExportFileType.Ezigrade => "Drag design surface, base surface (optional) and difference surface (optional) from 'Surfaces' tab into this area. We also accept drains, linework and labels.",
            ExportFileType.Dxf3dFaces => "Drag in a surface from the Surfaces tab.",
            ExportFileType.FieldLevelXML => "Drag in linework and labels from the Guides tab.",
            ExportFileType.TCI => "Drag design surface, base surface (optional) and difference surface (optional) from 'Surfaces' tab into this area. We also accept drains, linework and labels.",
            _ => "Drag design surface, base surface (optional) and difference surface (optional) from 'Surfaces' tab into this area. We also accept drains, linework and labels.",
        };

        /// <summary>
        /// Decides per format whether a layer may go into the list; AddToList uses it to reject a
        /// layer up front, and checkData uses it to re-mark items already in the list after the
        /// format changes.
        /// </summary>
        private static bool allowedFor(ExportFileType fileType, LayerVariables layer)
        {
            var elevationLayer = layer as ElevationLayerVariables;
            // Grid formats take any non-overlay elevation layer plus difference surfaces; the
            // field-level XML format instead wants sweep surfaces, polylines that carry values, or
            // marker layers; 3D-face DXF additionally accepts design surfaces only.
            return fileType is not (ExportFileType.FieldLevelXML or ExportFileType.Dxf3dFaces) && elevationLayer is not null && (!elevationLayer.IsOverlay || elevationLayer.SurfaceType == SurfaceType.DifferenceSurface)
    || fileType is ExportFileType.FieldLevelXML && (layer is ControlOverlays.SurfaceSweepTool.SweepSurfaceOverlay || layer is PolylineOverlay { Values: { } values } && values.Any() || layer is IExportAsMarkers)
    || fileType is ExportFileType.Dxf3dFaces && elevationLayer is { SurfaceType: SurfaceType.DesignSurface }
    || fileType is ExportFileType.DotGPS or ExportFileType.Ezigrade or ExportFileType.ADAPT or ExportFileType.Dxf3dFaces && layer is IExportAsLinework or IExportAsMarkers;
        }

        /// <summary>
        ///  Adds that item to the list, returning true if it's an allowable item and false if it cannot be used.
        /// </summary>
        public bool AddToList(LayerVariables layer)
        {
            // Rejected layers show a message and return false without touching the list, so
            // CanExport and Warning stay as they were.
            if (!allowedFor(FileType, layer))
            {
                MessageBoxHelper.Show("We cannot export that layer to " + FileType.Description() + " yet.", "Export Layer", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return false;
            }
            var found = false;
            // Only one surface per SurfaceType is kept: a new surface replaces every listed item
            // of the same type instead of being added next to it.
            if (layer is ElevationLayerVariables variables)
            {
                var surfType = variables.SurfaceType;
                // We do not do overlays of overlays
                if (variables.IsOverlay && surfType != SurfaceType.DifferenceSurface)
                {
                    return false;
                }

                // The loop does not stop at the first match, so every listed item of that surface
                // type is pointed at the new layer.
                for (var i = 0; i < List.Count; i++)
                {
                    if (List[i].Item is ElevationLayerVariables vv && vv.SurfaceType == surfType)
                    {
                        List[i].Item = variables;
                        found = true;
                    }
                }

                if (!found)
                {
                    // The design surface goes to the front of the list and other surfaces go to
                    // the end, so the design surface always heads the surface entries the user
                    // sees.
                    if (surfType == SurfaceType.DesignSurface)
                    {
                        List.Insert(0, new Wrapper(variables));
                    }
                    else
                    {
                        List.Add(new Wrapper(variables));
                    }
                }
            }
            else if (layer is IExportAsLinework lineworkLayer)
            {
                foreach (var item in List)
                {
                    // Duplicates are detected by reference, so the same layer dropped twice is
                    // listed once, while two distinct layers with identical content are both kept.
                    if (item.Item is IExportAsLinework listedLinework && listedLinework == lineworkLayer)
                    {
                        found = true;
                    }
                }

                if (!found)
                {
                    // A dam overlay is always treated as a drain; a polyline counts as a drain
                    // only when its Values collection is non-null and not empty, and a null Values
                    // gives false rather than throwing.
                    var isDrain = layer is DamOverlay;
                    if (layer is PolylineOverlay p)
                    {
                        isDrain = (p.Values?.Any()).GetValueOrDefault();
                    }

                    List.Add(new Wrapper(layer) { IsDrain = isDrain });
                }
            }
            else if (layer is IExportAsMarkers markersLayer)
            {
                foreach (var item in List)
                {
                    if (item.Item is IExportAsMarkers listedMarkers && listedMarkers == markersLayer)
                    {
                        found = true;
                    }
                }

                if (!found)
                {
                    var lw = new Wrapper(layer);

                    // For point overlays the description reports how many markers keep their own
                    // value; for example, 2 locked out of 5 items gives "(2/5 values locked)".
                    // Unlocked markers get their value from the design grid at save time.
                    if (layer is PointOverlay p)
                    {
                        if (p.Items.Any(i => i.ValueIsLocked))
                        {
                            lw.Description = _("({0}/{1} values locked)", p.Items.Where(i => i.ValueIsLocked).Count(), p.Items.Count());
                        }
                    }
                    List.Add(lw);
                }
            }
            else
            {
                MessageBoxHelper.Show("Unfortunately we aren't able to export that layer type");
                return false;
            }
            // List is an ObservableCollection that already notifies about items; this extra
            // notification and checkData refresh CanExport and Warning for the new contents.
            onPropertyChanged(nameof(this.List));
            checkData();
            return true;
        }

        public void RemoveFromList(IEnumerable<Wrapper> toDelete)
        {
            foreach (var layer in toDelete)
            {
                // Items not present in the list are skipped, because Remove simply returns false
                // for them.
                List.Remove(layer);
            }
            onPropertyChanged(nameof(this.List));
            checkData();
        }

        public void ClearList()
        {
            if (List.Count > 0)
            {
                List.Clear();
            }
            // Notification and checkData run even when the list was already empty, so CanExport
            // and Warning are recomputed on every clear.
            onPropertyChanged(nameof(this.List));
            checkData();
        }

        private void checkData()
        {
            // Re-marks each item because the format may have changed since the item was added, and
            // an item valid for one format can be invalid for another.
            foreach (var item in List)
            {
                item.CanBeExported = allowedFor(FileType, item.Item);
            }

            // When several surfaces share a type, GetSurfaces keeps the last one, but AddToList
            // keeps one per type, so this normally picks the only one.
            GetSurfaces(List.Select(l => l.Item), out var originalSurface, out var designSurface, out var differenceSurface);


            // A design counts as present either directly or because it can be derived as original
            // plus difference by NormalizeElevationGrids.
            var hasDesign = designSurface is not null || (originalSurface is not null && differenceSurface is not null);
            var hasCutFillOrElevation = originalSurface is not null || differenceSurface is not null;
            // A flowline is a polyline layer whose Values is non-null and not empty; the
            // field-level XML format depends on it.
            var hasFlowline = List.Any(W => W.Item is PolylineOverlay p && p.Values is { } values && values.Any());
            // Looks for a marker whose label, after trimming spaces, is exactly "MB"; a marker
            // labelled " MB " matches, one labelled "mb" does not.
            var hasMB = List.Any(L => L.Item is IExportAsMarkers m && m.ExportMarkers().Any(M => M.Label.Trim() == "MB"));

            // Returns false whenever either surface is missing, so a lone surface never counts as
            // overlapping anything.
            bool testOverlap(ElevationLayerVariables surface1, ElevationLayerVariables surface2)
                => surface1 is not null && surface2 is not null && ElevationLayerVariables.CalculateOverlapArea(surface1.GridLayer, surface2.GridLayer) >= MINIMUM_OVERLAP_THRESHOLD;

            // Any one overlapping pair is enough; for example, design and original overlapping
            // while the difference surface lies elsewhere still counts as overlap.
            var hasElevationCutFillOverlap = testOverlap(designSurface, originalSurface) || testOverlap(designSurface, differenceSurface) || testOverlap(originalSurface, differenceSurface);

            Warning = null;
            switch (FileType)
            {
                case ExportFileType.FieldLevelXML:
                    // Only the drain decides CanExport here; a missing MB marker produces a
                    // warning but does not block the export.
                    CanExport = hasFlowline;
                    if (!hasFlowline)
                        Warning = "Warning: Designed drain is mandatory!";
                    else if (!hasMB)
                        Warning = "Warning: Export one marker named \"MB\"";
                    break;
                case ExportFileType.Dxf3dFaces:
                    CanExport = hasDesign;
                    if (!hasDesign)
                    {
                        Warning = "Warning: Design surface is mandatory!";
                    }
                    break;
                case ExportFileType.TCI:
                case ExportFileType.SHP:
                case ExportFileType.CSV:
                case ExportFileType.Ezigrade:
                default:
                    // The warnings are checked in order, so only the first that applies is shown;
                    // for the .gps format a missing MB marker is reported only when every surface
                    // check passes.
                    if (!hasDesign)
                    {
                        Warning = "Warning: Design surface required!";
                    }
                    else if (!hasElevationCutFillOverlap && hasDesign && hasCutFillOrElevation)
                    {
                        Warning = "Warning: Surfaces do not overlap!";
                    }
                    else if (hasDesign && !hasCutFillOrElevation)
                    {
                        Warning = "Tip: Export elevations or cut/fills too.";
                    }
                    else if (FileType == ExportFileType.DotGPS && !hasMB)
                    {
                        Warning = "Warning: Export one marker named \"MB\"";
                    }
                    // Because != binds tighter than &&, this means a design is present and overlap
                    // equals having cut/fill or elevation data. A design alone gives overlap false
                    // and no extra data, so export is allowed; a design plus an original that do
                    // not overlap gives false and true, so export is blocked.
                    CanExport = hasDesign && hasElevationCutFillOverlap != !hasCutFillOrElevation;
                    break;
            }
            onPropertyChanged(nameof(CanExport), nameof(Warning));
        }

        /// <summary>
        /// The out parameters start as null and stay null when no layer of that type is present;
        /// layers that are not elevation layers, or that have any other surface type, are ignored.
        /// </summary>
        public static void GetSurfaces(IEnumerable<LayerVariables> List, out ElevationLayerVariables originalSurface, out ElevationLayerVariables designSurface, out ElevationLayerVariables differenceSurface)
        {
            originalSurface = null;
            designSurface = null;
            differenceSurface = null;
            foreach (var layer in List)
            {
                if (layer is ElevationLayerVariables element)
                {
                    switch (element.SurfaceType)
                    {
                        case SurfaceType.DesignSurface:
                            designSurface = element;
                            break;
                        case SurfaceType.OriginalSurface:
                            originalSurface = element;
                            break;
                        case SurfaceType.DifferenceSurface:
                            differenceSurface = element;
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        internal static void SaveEzigrade(string filename, DMesh3 originalMesh, DMesh3 designMesh, System.Windows.Point meshOffset, List<IExportAsMarkers> exportedPoints, IEnumerable<IExportAsLinework> lineworkLayers)
        {
            // The writer overwrites any existing file and is disposed when the method returns,
            // which flushes everything EzigradeWriter.Write wrote.
            using var stream = new StreamWriter(filename, false);
            EzigradeWriter.Write(stream, filename, originalMesh, designMesh, meshOffset, exportedPoints, lineworkLayers);
        }

        /// <summary>
        /// Saves layers to a file.
        /// </summary>
        /// <param name="originalSurface">The 'pre-grade' surface</param>
        /// <param name="designSurface">The design surface</param>
        /// <param name="differenceSurface">The depth surface</param>
        /// <param name="exportedLinework">A list of layers that can export as linework paths.</param>
        public static void SaveTCI(string filename, ElevationLayerVariables originalSurface, ElevationLayerVariables designSurface, ElevationLayerVariables differenceSurface, IEnumerable<IExportAsMarkers> exportedMarkers, IEnumerable<Wrapper> exportedLinework)
        {

            (var serialElevGrid, var serialDesignGrid, var serialCutFillGrid) = NormalizeElevationGrids(
                originalSurface == null ? null : SerializableGridLayerHelpers.Clone(originalSurface.GridLayer),
                designSurface == null ? null : SerializableGridLayerHelpers.Clone(designSurface.GridLayer),
                differenceSurface == null ? null : SerializableGridLayerHelpers.Clone(differenceSurface.GridLayer));

            // Prepare Linework & Drains
            var linework = new List<LineworkPath>();
            // Linework from layers marked IsDrain is collected as drain lines; everything else is
            // kept as plain linework paths in this separate list.
            var drainsToExport = new List<DrainLine>();
            foreach (var layer in exportedLinework ?? Enumerable.Empty<Wrapper>())
            {
                // Each wrapper here is expected to hold an IExportAsLinework layer, and one layer
                // may return several paths.
                var layerLinework = (layer.Item as IExportAsLinework).ExportAsLinework();
                foreach (var path in layerLinework)
                {
                    // Fill in any missing Z values
                    foreach (var point in path.Path.Where(p => !p.HasZ))
                    {
                        // Points with no Z take the design elevation from the normalized design
                        // grid, so the resulting lines sit on the same surface that is saved
                        // alongside them.
                        point.Z = RasterMorphs.GetRasterValueClosestQuad(serialDesignGrid.Grid, serialDesignGrid.Envelope, serialDesignGrid.NullValue, point.X, point.Y);
                    }

                    // Drain paths are copied into new XYZPoint lists, so the file keeps X, Y and
                    // the filled-in Z plus the path label as the drain name.
                    if (layer.IsDrain)
                    {
                        drainsToExport.Add(new DrainLine
                        {
                            Points = path.Path.Select(p => new XYZPoint(p.X, p.Y, p.Z)).ToObservable(),
                            Name = path.Label,
                        });
                    }
                    else
                    {
                        linework.Add(path);
                    }
                }

            }

            // Flattens every marker layer into one list and drops null markers; a null
            // exportedMarkers leaves this null, which is then saved as having no point labels.
            var exportedMarkersFlattened = exportedMarkers?.SelectMany(e => e.ExportMarkers())?.Where(m => m != null).ToList();

            // Locked markers keep their own value, while unlocked markers are re-valued from the
            // design grid at their location before they are saved.
            var shiftedMarkers = exportedMarkersFlattened?.Where(m => !m.ValueIsLocked) ?? Enumerable.Empty<PointLabel>();
            foreach (var item in shiftedMarkers)
            {
                item.Value = RasterMorphs.GetRasterValueClosestQuad(serialDesignGrid.Grid, serialDesignGrid.Envelope, serialDesignGrid.NullValue, item.Location.X, item.Location.Y);
            }

            // The UTM zone and hemisphere come from the normalized design grid, so every saved
            // coordinate is read in the design grid's zone.
            LorvaLioProjectVariablesV2_JustWhatsSerialised proj = new()
            {
                UtmZone = serialDesignGrid.UtmZone,
                UtmNS = serialDesignGrid.UtmNS,
                PointLabels = exportedMarkersFlattened is not null ? exportedMarkersFlattened.ToObservable() : null,
                Drains = drainsToExport.ToObservable(),
                Linework = linework != null ? linework.ToObservable() : null,
            };
            // All three normalized surfaces go in as one history entry, so the saved project opens
            // with matching elevation, design and cut/fill rasters of one size.
            proj.SurfaceRasterStoresHistory.Push(new ObservableDictionaryCloneable<SurfaceLayerTypesV2, RasterStoreFast>()
            {
                { SurfaceLayerTypesV2.Elevation, serialElevGrid.ToRasterStore("Serialized Grid") },
                { SurfaceLayerTypesV2.Design, serialDesignGrid.ToRasterStore("Serialized Grid") },
                { SurfaceLayerTypesV2.CutAndFill, serialCutFillGrid.ToRasterStore("Serialized Grid") },
            });
            // The second argument is a fixed creator text written with the project.
            proj.Save(filename, "Created using SOLRORA Design");
        }

        public static string GetVersionForDisplay(Version version = null)
        {
            // When no version is given, the entry assembly's version text from
            // AssemblyVersionRemote is parsed; a string Version.Parse cannot read throws here.
            version = version ?? Version.Parse(AssemblyInfoHelper.AssemblyVersionRemote(System.Reflection.Assembly.GetEntryAssembly()));
            // A zero build number marks a stable release and is left out: 2.5.0 gives "2.5
            // [Stable]" and 2.5.3 gives "2.5.3 [Early Access]"; the revision number is never
            // shown.
            return $"{version.Major}.{version.Minor}{(version.Build != 0 ? $".{version.Build}" : "")} {(version.Build == 0 ? "[Stable]" : "[Early Access]")}";
        }

        /// <param name="versionText">Version Text that gets atteched to the bottom of *.gps as a comment. If not defined by the programmer, it will be the t3 version.</param>
        /// <returns>success</returns>
        public static SaveDotGpsFileResults SaveTrimbleDotGps(string filename, SerializableGridLayer designGrid, SerializableGridLayer cutFillGrid, XYZPoint masterBenchLocation, bool canExceedMaximumStorageSize, List<List<System.Windows.Point>> sectionLines, IList<XYZPoint> benchmarks, double rowDirectionDegrees, string versionText = null)
        {
            // Delete the previous file
            if (File.Exists(filename))
            {
                // The old file is deleted before writing, so a failed save leaves no stale file
                // behind under that name.
                File.Delete(filename);
            }

            // Without a caller-supplied text the file is stamped with the display version, for
            // example "By T3Dv2.5 [Stable]".
            versionText = versionText ?? $"By T3Dv" + GetVersionForDisplay();
            // The DotGps writer does the actual encoding, and its result object is returned
            // unchanged so the caller can inspect how the save went.
            return new DotGps().SaveDotGpsFile(filename, designGrid, cutFillGrid, masterBenchLocation, canExceedMaximumStorageSize, sectionLines, benchmarks, rowDirectionDegrees, versionText);
        }

        /// <summary>
        /// Returns the design grid and a depth grid for the .gps writer, both aligned by
        /// NormalizeElevationGrids; the normalized elevation grid is used only during normalization
        /// and then dropped.
        /// </summary>
        public static (SerializableGridLayer design, SerializableGridLayer depth) GetTrimbleElevationGrids(ElevationLayerVariables elevationSurface, ElevationLayerVariables designSurface, ElevationLayerVariables cutFillSurface)
        {
            // The normalization below resizes and replaces grids in place, so it is given the
            // results of Clone rather than the layers' own GridLayer objects.
            var elevation = elevationSurface == null ? null : SerializableGridLayerHelpers.Clone(elevationSurface.GridLayer);
            var layer = designSurface == null ? null : SerializableGridLayerHelpers.Clone(designSurface.GridLayer);
            var depth = cutFillSurface == null ? null : SerializableGridLayerHelpers.Clone(cutFillSurface.GridLayer);

            (var _, var _layer, var _depth) = NormalizeElevationGrids(elevation, layer, depth);
            // Takes the normalized design and cut/fill grids; any one of the three inputs may be
            // null as long as normalization can derive the others.
            layer = _layer;
            depth = _depth;
            // Normalized cut/fill is design minus elevation, so it is negated here: a cell 0.3
            // above the existing ground becomes -0.3 depth, with the null value passed through to
            // the multiply.
            depth.Grid = GridHelpers.MultiplyGridByValue(depth.Grid, depth.NullValue, -1);

            return (layer, depth);
        }

        public static void SaveSmartProfiler(string filename, int utmZone, string utmNs, SerializableGridLayer elevationGrid, SerializableGridLayer designGrid, SerializableGridLayer cutFillGrid)
        {
            (elevationGrid, designGrid, cutFillGrid) = NormalizeElevationGrids(elevationGrid?.Clone(), designGrid?.Clone(), cutFillGrid?.Clone());
            // Normalizes clones of the grids and then writes them; callers that already hold
            // normalized grids call SaveSmartProfilerNormalized directly.
            SaveSmartProfilerNormalized(filename, utmZone, utmNs, elevationGrid, designGrid, cutFillGrid);
        }

        /// <summary>
        /// Writes one square polygon per non-null elevation cell to a shapefile, with the three
        /// grid values as attributes. All three grids must already share one shape and one null
        /// value, because they are indexed with the elevation grid's bounds and compared against
        /// its null value.
        /// </summary>
        public static void SaveSmartProfilerNormalized(string filename, int utmZone, string utmNs, SerializableGridLayer elevationGrid, SerializableGridLayer designGrid, SerializableGridLayer cutFillGrid)
        {
            // Column order matters, because the rows below fill columns 0, 1 and 2 by index as
            // original, design and difference.
            var featureSet = new DotSpatial.Data.FeatureSet(DotSpatial.Topology.FeatureType.Polygon);
            featureSet.DataTable.Columns.Add(new DataColumn("ORIGINAL", typeof(double)));
            featureSet.DataTable.Columns.Add(new DataColumn("DESIGN", typeof(double)));
            featureSet.DataTable.Columns.Add(new DataColumn("DIFFERENCE", typeof(double)));
            // Geometries are stored as longitude and latitude in WGS 1984, so every UTM corner is
            // converted before the polygon is built.
            featureSet.Projection = KnownCoordinateSystems.Geographic.World.WGS1984;
            featureSet.CoordinateType = DotSpatial.Data.CoordinateType.Regular;

            var list = new List<DotSpatial.Data.IFeature>();
            var elevationLayer = elevationGrid.Grid;
            var toolLayer = designGrid.Grid;
            var cutFillLayer = cutFillGrid.Grid;

            var x_max = elevationLayer.GetLength(0);
            var y_max = elevationLayer.GetLength(1);
            var nullValue = elevationGrid.NullValue;
            var envelope = elevationGrid.Envelope;
            // Cell corners sit half a pixel from the centre; with a 0.5 pixel size, a centre at
            // (1000, 2000) gives corners from (999.75, 1999.75) to (1000.25, 2000.25).
            var halfPixelSize = elevationGrid.PixelSize / 2.0;

            // The zone number and hemisphere letter are joined, for example zone 55 with "S" gives
            // "55S", as the zone argument for the UTM to lat/lon conversion.
            var zoneString = utmZone.ToString() + utmNs;

            for (int x = 0; x < x_max; x++)
            {
                for (int y = 0; y < y_max; y++)
                {
                    // Cells with no elevation get no polygon, even if the design or cut/fill grid
                    // has a value there.
                    if (elevationLayer[x, y] != nullValue)
                    {
                        // Gives the UTM centre of cell (x, y) from the grid envelope; the four
                        // corners are then built around it.
                        var ptl = RasterMorphs.GridPoint2UTM(elevationLayer, envelope, x, y);

                        // Pixel
                        var xUL = ptl.X - halfPixelSize;
                        var xUR = ptl.X + halfPixelSize;
                        var yUB = ptl.Y - halfPixelSize;
                        var yUT = ptl.Y + halfPixelSize;
                        // The corners go in counter-clockwise order, lower-left first, and the
                        // ring below repeats the first corner to close the polygon.
                        var ptll = CoordsConvert.ConvertUtmToLl(new System.Windows.Point[]{
                            new (xUL, yUB),
                            new (xUR, yUB),
                            new (xUR, yUT),
                            new (xUL, yUT),
                        }, zoneString);

                        // generate x,y
                        var squareLonLatCoords = new List<DotSpatial.Topology.Coordinate>(5) {
                            new DotSpatial.Topology.Coordinate(ptll[0].X, ptll[0].Y),
                            new DotSpatial.Topology.Coordinate(ptll[1].X, ptll[1].Y),
                            new DotSpatial.Topology.Coordinate(ptll[2].X, ptll[2].Y),
                            new DotSpatial.Topology.Coordinate(ptll[3].X, ptll[3].Y),
                            new DotSpatial.Topology.Coordinate(ptll[0].X, ptll[0].Y),
                        };

                        var polyplot = new DotSpatial.Topology.Polygon(squareLonLatCoords);
                        var pl = featureSet.AddFeature(polyplot);


                        pl.DataRow.BeginEdit();
                        pl.DataRow[0] = elevationLayer[x, y];
                        // Null design or cut/fill cells are stored as NaN, so readers see a
                        // missing value rather than the grid's null number.
                        pl.DataRow[1] = toolLayer[x, y] == nullValue ? double.NaN : toolLayer[x, y];
                        pl.DataRow[2] = cutFillLayer[x, y] == nullValue ? double.NaN : cutFillLayer[x, y];
                        pl.DataRow.EndEdit();

                        list.Add(pl);
                    }
                }
            }

            if (featureSet != null)
            {
                // The second argument allows the shapefile to be overwritten if it already exists.
                featureSet.SaveAs(filename, true);
            }
        }

        public static void SaveCsv(string filename, int utmZone, string utmNs, SerializableGridLayer elevationGrid, SerializableGridLayer designGrid, SerializableGridLayer cutFillGrid)
        {
            (elevationGrid, designGrid, cutFillGrid) = NormalizeElevationGrids(elevationGrid?.Clone(), designGrid?.Clone(), cutFillGrid?.Clone());

            // Writes nothing when any of the three grids is still null after normalization, so no
            // file is created in that case.
            if (elevationGrid != null && designGrid != null && cutFillGrid != null)
                SaveCsvNormalized(filename, utmZone, utmNs, elevationGrid, designGrid, cutFillGrid);
        }

        /// <summary>
        /// Writes one CSV row per non-null elevation cell with position and the three values; like
        /// the shapefile writer, it expects grids already aligned by NormalizeElevationGrids.
        /// </summary>
        public static void SaveCsvNormalized(string filename, int utmZone, string utmNs, SerializableGridLayer elevationGrid, SerializableGridLayer designGrid, SerializableGridLayer cutFillGrid)
        {
            var sb = new StringBuilder();
            // Elevation values are written in the user's chosen length unit, while easting and
            // northing stay in the grid's UTM units.
            sb.AppendLine("Longitude,Latitude,Easting,Northing,Original,Design,Difference");

            var elevationLayer = elevationGrid.Grid;
            var toolLayer = designGrid.Grid;
            var cutFillLayer = cutFillGrid.Grid;

            var x_max = elevationLayer.GetLength(0);
            var y_max = elevationLayer.GetLength(1);
            var nullValue = elevationGrid.NullValue;
            var gridLayerEnvelope = elevationGrid.Envelope;

            var utmString = utmZone.ToString() + utmNs;

            for (var x = 0; x < x_max; x++)
            {
                for (var y = 0; y < y_max; y++)
                {
                    if (elevationLayer[x, y] != nullValue)
                    {
                        // This is the UTM centre of the cell, written as easting and northing and
                        // also converted to longitude and latitude for the first two columns.
                        var ptImperial = RasterMorphs.GridPoint2UTM(elevationLayer, gridLayerEnvelope, x, y);
                        var ptll = CoordsConvert.ConvertUtmToLl(ptImperial, utmString);
                        // Both values are converted even for null cells, but a null cell is then
                        // written as an empty field instead.
                        var internalTool = Units.Meters2ChosenLengthUnits(toolLayer[x, y]).ToString(CultureInfo.InvariantCulture);
                        var internalCutFill = Units.Meters2ChosenLengthUnits(cutFillLayer[x, y]).ToString(CultureInfo.InvariantCulture);

                        // Empty fields keep the column count fixed, so a row with no design value
                        // still has seven columns.
                        var internalToolToWrite = toolLayer[x, y] == nullValue ? "" : internalTool;
                        var internalCutFiltToWrite = cutFillLayer[x, y] == nullValue ? "" : internalCutFill;

                        // Numbers use the invariant culture, so the decimal separator never
                        // clashes with the CSV delimiter.
                        sb.AppendLine(ptll.X.ToString(CultureInfo.InvariantCulture) + "," + ptll.Y.ToString(CultureInfo.InvariantCulture) + "," + ptImperial.X.ToString(CultureInfo.InvariantCulture) + "," + ptImperial.Y.ToString(CultureInfo.InvariantCulture) + "," + Units.Meters2ChosenLengthUnits(elevationLayer[x, y]).ToString(CultureInfo.InvariantCulture) + "," + internalToolToWrite + ","
                            + internalCutFiltToWrite);
                    }
                }
            }

            // The file is overwritten in one write after the whole grid has been built up in
            // memory.
            File.WriteAllText(filename, sb.ToString());
        }

        /// <summary>
        /// Looks at elevation, designed and cutfill grid pixel sizes.  The smallest pixel size is selected as target grid pixel size.  If any of the gridlayers have larger pixel sizes, they are resampled.
        /// </summary>
        /// <exception cref="ExportControlFileException"></exception>
        public static (SerializableGridLayer elevationGrid, SerializableGridLayer designGrid, SerializableGridLayer cutFillGrid) NormalizeElevationGrids(SerializableGridLayer elevationGrid, SerializableGridLayer designGrid, SerializableGridLayer cutFillGrid)
        {
            // Get pixel size
            // Select the smallest value as target pixel size
            var pixelSizes = GetElevationGridPixelsSizes(new List<SerializableGridLayer> { elevationGrid, designGrid, cutFillGrid });
            // Fails only when all three grids are null, because null grids yield no pixel size.
            if (!pixelSizes.Any())
            {
                throw new ExportControlFileException("There is an issue with the grids. We couldn't get the pixel size details", "Error normalizing elevation grids");
            }

            // Distinct sizes in ascending order; for example 1.0, 0.5 and 1.0 give [0.5, 1.0], so
            // the target is 0.5.
            var orderedPixelSizes = pixelSizes.Distinct().OrderBy(p => p).ToList();

            // Now resize grids if we need to.
            if (orderedPixelSizes.Count > 1)
            {
                // The layers passed in are changed in place here, which is why every caller hands
                // this method clones.
                foreach (var layer in new[] { elevationGrid, designGrid, cutFillGrid })
                {
                    if (layer == null)
                        continue;

                    // Only coarser grids are resampled; in the example above the two 1.0 grids are
                    // resampled to 0.5 and the 0.5 grid is left alone.
                    if (layer.PixelSize > orderedPixelSizes[0])
                    {
                        // A failed resample aborts the whole export with an exception rather than
                        // exporting mismatched grids.
                        if (!GridHelpers.ResampleGrid(layer.Grid, layer.Envelope, layer.NullValue, orderedPixelSizes[0], out var newGrid, out var newEnvelope))
                            throw new ExportControlFileException("Sorry, some of the layers had different pixel sizes and we weren't able to resize them. Exporting has failed. :-(", "Error resizing grids");

                        // Origin, cell size and grid are all replaced together, so the layer's
                        // envelope stays consistent with its new grid.
                        layer.Origin = new System.Windows.Point(newEnvelope.X, newEnvelope.Y);
                        layer.PixelSize = orderedPixelSizes[0];
                        layer.Grid = newGrid;
                    }
                }
            }

            // Use the smallest grid pixel size
            var pixelSize = orderedPixelSizes[0];
            // The smallest size may not be an acceptable cell size, so the nearest acceptable one
            // becomes the size every grid is finally brought to.
            var nearestAcceptableGridCellSize = GridHelpers.GetNearestAcceptableGridCellSize(pixelSize, true);

            // Brings a non-null grid to the acceptable cell size and updates its origin and size
            // to match; null grids are skipped.
            void resampleGridLayer(SerializableGridLayer grid)
            {
                if (grid != null)
                {
                    // The return value of this resample is not checked, unlike the earlier one.
                    GridHelpers.ResampleGrid(grid.Grid, grid.Envelope, grid.NullValue, nearestAcceptableGridCellSize, out var newGrid, out var newEnvelope);
                    grid.Grid = newGrid;
                    grid.Origin = new System.Windows.Point(newEnvelope.X, newEnvelope.Y);
                    grid.PixelSize = nearestAcceptableGridCellSize;
                }
            }


            // Let's work out the area we need to export
            var enveloped = getCombinedEnvelope(elevationGrid, designGrid, cutFillGrid);

            // An empty envelope can only come back when every grid is null, which the pixel-size
            // check above has already ruled out.
            if (enveloped == Rect.Empty)
            {
                throw new ExportControlFileException("It appears that the selected surfaces do not overlap.", "Cannot Export");
            }

            // Resampling to the acceptable size happens only when the smallest size differs from
            // it, and the envelope is adjusted by reference beforehand to fit that size.
            if (pixelSize != nearestAcceptableGridCellSize)
            {
                // The null value is taken from the first grid present, preferring the design
                // grid.
                GridHelpers.InitializeGridBasedonEnvelope(ref enveloped, (designGrid ?? elevationGrid ?? cutFillGrid).NullValue, nearestAcceptableGridCellSize);
                resampleGridLayer(elevationGrid);
                resampleGridLayer(designGrid);
                resampleGridLayer(cutFillGrid);
            }

            // At this point we know what size the grids need to be
            var designRasterStore = designGrid == null ? null : designGrid.ToRasterStore("Design");
            // Each grid is turned into a raster store so its footprint can be reset to the shared
            // envelope. The loops below index every store with the design store's dimensions, so
            // they rely on the reset giving all stores one shape.
            var elevationRasterStore = elevationGrid == null ? null : elevationGrid.ToRasterStore("Elevation");
            var cutFillRasterStore = cutFillGrid == null ? null : cutFillGrid.ToRasterStore("Cut/Fill");

            // Change null value in cutfill to empty
            if (cutFillRasterStore != null)
                RasterMorphs.ResetFootprint(cutFillRasterStore, enveloped, nearestAcceptableGridCellSize);

            // Fill in elevation with values from design
            if (elevationRasterStore != null)
                RasterMorphs.ResetFootprint(elevationRasterStore, enveloped, nearestAcceptableGridCellSize);

            // After these resets, every present store covers the same envelope at the same cell
            // size.
            if (designRasterStore != null)
                RasterMorphs.ResetFootprint(designRasterStore, enveloped, nearestAcceptableGridCellSize);

            // Fill in elevation with values from design, and vice versa
            if (designRasterStore != null && elevationRasterStore != null)
            {
                // Where only one of design and elevation has data, the other takes the same value,
                // so those cells end up with zero cut/fill. For example, design null and elevation
                // 10.2 sets design to 10.2.
                var designGridValues = designRasterStore.Grid;
                var elevationGridValues = elevationRasterStore.Grid;
                var x_max = designGridValues.GetLength(0);
                var y_max = designGridValues.GetLength(1);
                for (var x = 0; x < x_max; x++)
                {
                    for (var y = 0; y < y_max; y++)
                    {
                        var elevationValue = elevationGridValues[x, y];
                        var designValue = designGridValues[x, y];
                        // Cells where both values are null, or where both are set, are left
                        // unchanged.
                        if (designValue == designRasterStore.NullValue && elevationValue != elevationRasterStore.NullValue)
                        {
                            designGridValues[x, y] = elevationValue;
                        }
                        else if (designValue != designRasterStore.NullValue && elevationValue == elevationRasterStore.NullValue)
                        {
                            elevationGridValues[x, y] = designValue;
                        }
                    }
                }
            }

            // Fill in design with values from cutfill
            if (designRasterStore != null && cutFillRasterStore != null)
            {
                // Design cells that have no cut/fill value are cleared, which clips the design to
                // the cut/fill coverage. This runs after the fill step above, so copied elevation
                // values can be cleared here as well.
                var x_max = designRasterStore.Grid.GetLength(0);
                var y_max = designRasterStore.Grid.GetLength(1);
                for (var x = 0; x < x_max; x++)
                {
                    for (var y = 0; y < y_max; y++)
                    {
                        var cutFillValue = cutFillRasterStore[x, y];
                        if (designRasterStore.Grid[x, y] != designRasterStore.NullValue && cutFillValue == cutFillRasterStore.NullValue)
                        {
                            designRasterStore.Grid[x, y] = designRasterStore.NullValue;
                        }
                    }
                }
            }

            // Create elevation with cut fill
            if (elevationGrid == null)
            {
                // A missing elevation is derived as design minus cut/fill: design 101.5 with
                // cut/fill 0.5 gives 101.0. Without cut/fill it is the design grid itself. Because
                // elevationGrid is null here, the elevation fill step above never ran.
                elevationGrid = new SerializableGridLayer
                {
                    Grid = cutFillRasterStore != null ? GridHelpers.SubtractGrids(designRasterStore.Grid, cutFillRasterStore.Grid, designRasterStore.NullValue) : designRasterStore.Grid,
                    UtmNS = designGrid.UtmNS,
                    UtmZone = designGrid.UtmZone,
                    PixelSize = nearestAcceptableGridCellSize,
                    Origin = new System.Windows.Point(enveloped.X, enveloped.Y),
                    NullValue = designGrid.NullValue,
                };
            }
            else
            {
                // An existing elevation grid is rebuilt from its raster store, so it carries the
                // reset footprint and the values filled in above.
                elevationGrid = elevationRasterStore.ToSerializableGridLayer();
            }

            if (designGrid == null)
            {
                // A missing design is derived as elevation plus cut/fill: elevation 100.0 with
                // cut/fill 0.3 gives 100.3. Without cut/fill it is the elevation grid itself.
                designGrid = new SerializableGridLayer
                {
                    Grid = cutFillRasterStore != null ? GridHelpers.AddGrids(elevationRasterStore.Grid, cutFillRasterStore.Grid, elevationRasterStore.NullValue, true) : elevationRasterStore.Grid,
                    UtmNS = elevationGrid.UtmNS,
                    UtmZone = elevationGrid.UtmZone,
                    PixelSize = nearestAcceptableGridCellSize,
                    Origin = new System.Windows.Point(enveloped.X, enveloped.Y),
                    NullValue = elevationGrid.NullValue,
                };
            }
            else
            {
                designGrid = designRasterStore.ToSerializableGridLayer();
            }

            // Create Cut/fill
            if (cutFillGrid == null && designRasterStore != null)
            {
                // A missing cut/fill is derived as design minus elevation, for example 100.3 minus
                // 100.0 gives 0.3. With no elevation the design is subtracted from itself, which
                // gives zero wherever the design has data.
                cutFillGrid = new SerializableGridLayer
                {
                    Grid = GridHelpers.SubtractGrids(designRasterStore.Grid, (elevationRasterStore ?? designRasterStore).Grid, elevationGrid.NullValue),
                    UtmNS = elevationGrid.UtmNS,
                    UtmZone = elevationGrid.UtmZone,
                    PixelSize = nearestAcceptableGridCellSize,
                    Origin = new System.Windows.Point(enveloped.X, enveloped.Y),
                    NullValue = elevationGrid.NullValue,
                };
            }
            else
            {
                // An existing cut/fill grid is rebuilt from its raster store so it matches the
                // shared footprint.
                cutFillGrid = cutFillRasterStore.ToSerializableGridLayer();
            }

            // All three returned grids describe the same envelope and cell size, which is what the
            // CSV, shapefile and TCI writers rely on.
            return (elevationGrid, designGrid, cutFillGrid);
        }

        /// <summary>
        /// Returns the envelope of all the surfaces combined
        /// </summary>
        private static System.Windows.Rect getCombinedEnvelope(SerializableGridLayer elevationGrid, SerializableGridLayer designGrid, SerializableGridLayer cutFillGrid, bool clipToCutFillToo = false)
        {
            // Starts empty so that the first grid present becomes the envelope as it stands.
            var enveloped = System.Windows.Rect.Empty;
            if (elevationGrid != null)
            {
                enveloped = elevationGrid.Envelope;
            }

            // The design envelope is joined to the elevation envelope, so a design that extends
            // beyond the elevation grid widens the export area.
            if (designGrid != null)
            {
                if (enveloped == System.Windows.Rect.Empty)
                    enveloped = designGrid.Envelope;
                else
                    enveloped = GeoRectangle.Union(designGrid.Envelope, enveloped);
            }

            if (cutFillGrid != null)
            {
                // The cut/fill envelope only clips the result when clipToCutFillToo is set, and no
                // call in this class sets it; by default cut/fill affects the footprint only when
                // it is the sole grid.
                if (enveloped == System.Windows.Rect.Empty)
                    enveloped = cutFillGrid.Envelope;
                else if (clipToCutFillToo)
                    enveloped = GeoRectangle.Intersect(cutFillGrid.Envelope, enveloped);
            }
            return enveloped;
        }

        /// <summary>
        /// Lazily yields the pixel size of each non-null grid, in order; all-null input yields an
        /// empty sequence.
        /// </summary>
        public static IEnumerable<double> GetElevationGridPixelsSizes(IEnumerable<SerializableGridLayer> grids)
        {
            foreach (var grid in grids)
            {
                if (grid != null)
                {
                    yield return grid.PixelSize;
                }
            }
        }
    }
}
