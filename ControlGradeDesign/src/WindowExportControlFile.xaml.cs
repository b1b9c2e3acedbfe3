/*
 * Window that turns a list of dragged-in layers into a machine-control file in one of several
 * formats. The list lives in an ExportControlFileModel used as the DataContext, and the drag,
 * drop, remove and clear handlers edit it. onExport splits that list into original, design and
 * difference surfaces, linework and markers, asks for a file name, then hands these to one
 * exporter per file type. Each exporter shows its own options dialog or runs its work on a
 * BackgroundWorker or Task.Run, and it drives the model's BusyStatus while it works. Failures go
 * to a message box, and success saves cachable values and closes the window. The Field Level XML
 * path builds its document here, placing every point relative to a master bench or a fallback
 * origin.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using CommonLib.HelperCode;
using CommonLib.HelperCode.Extensions;
using CommonLib.HelperCode.IO;
using CommonWindows;
using CommonWindows.HelperCode;
using ControlGradeDesign.HelperCode;
using ControlGradeDesign.Windows;
using ControlLayerManagement.Models;
using ControlLayerManagement.Properties;
using ControlOverlays.Models;
using g3;
using JetBrains.Annotations;
using MapLib;
using Microsoft.Win32;
using Shapes2DHelper;
using TrimbleDotGpsLib;
using TrimbleDotGpsLib.FieldLevelXml;
using PointTypes = Shapes.PointTypes;
using static CommonLib.HelperCode.CacheUtil;
using static CommonLib.HelperCode.Extensions.IDataObjectExtension;
using static CommonLib.HelperCode.GlobalProperties;
using static CommonLib.HelperCode.MessageBoxHelper;
using static CommonLib.Telemetry;

namespace ControlGradeDesign
{
    /// <summary>
    ///     Interaction logic for WindowExportControlFile.xaml
    /// </summary>
    public partial class WindowExportControlFile: Window
    {
        /// <summary>
        /// Takes the model to show. With null the DataContext is set to null, and the _data getter
        /// builds a model from the cache on first use.
        /// </summary>
        public WindowExportControlFile(ExportControlFileModel data)
        {
            InitializeComponent();
            DataContext = data;
        }

        /// <summary>
        /// Chains to the main constructor with null, leaving model creation to the _data getter.
        /// </summary>
        public WindowExportControlFile() : this(null)
        {
        }

        /// <summary>
        /// Returns the model behind the window. When the current DataContext is not an
        /// ExportControlFileModel, it creates one, fills it from cached values and makes it the
        /// DataContext, so every later access sees the same instance.
        /// </summary>
        ExportControlFileModel _data
        {
            get
            {
                if (!(DataContext is ExportControlFileModel data))
                {
                    data = new ExportControlFileModel();
                    PopulateFromCache(data);
                    DataContext = data;
                }

                return data;
            }
        }

        void onRemoveSelected(object sender, RoutedEventArgs args)
        {
            // The selection is copied into a list first, so the removal does not walk a
            // SelectedItems collection that changes as items leave the bound list.
            var toRemove = listboxList.SelectedItems.Cast<Wrapper>().ToList();
            _data.RemoveFromList(toRemove);
        }

        void onClear(object sender, RoutedEventArgs args)
        {
            _data.ClearList();
        }

        void onDragEnterList(object sender, DragEventArgs args)
        {
            // Shows the move effect only when the dragged data holds at least one
            // ElevationLayerVariables, and the no-drop effect otherwise.
            if (args.Data.GetAll<ElevationLayerVariables>().Any())
            {
                args.Effects = DragDropEffects.Move;
            }
            else
            {
                args.Effects = DragDropEffects.None;
            }
        }

        void onDropInList(object sender, DragEventArgs args)
        {
            var droppedLayers = args.Data.GetAll<LayerVariables>().ToList();

            // The loop offers every dropped layer to the model. success records whether at least
            // one was accepted, so the beep below sounds only when none were, which includes a
            // drop with no LayerVariables at all.
            var success = false;
            foreach (var layer in droppedLayers)
            {
                var droppedIn = _data.AddToList(layer);
                success |= droppedIn;
            }

            if (!success)
            {
                Beeper.Beep(470, 100);
            }
        }

        /// <summary>
        /// Builds a SaveFileDialog filter in which each format gives a description|pattern pair
        /// followed by an All files pair, so FilterIndex 1 picks the format's own pattern. For
        /// DotGPS the result is "Field Level II files (*.gps)|*.gps|All files (*.*)|*.*". Any type
        /// not listed here, TCI included, gets the TCI filter.
        /// </summary>
        internal static string getExportFileFilter(ExportFileType exporting)
        {
            var allFilter = "|All files (*.*)|*.*";
            switch (exporting)
            {
                case ExportFileType.DotGPS: return $"Field Level II files (*.gps)|*.gps{allFilter}";
                case ExportFileType.SHP:
                    return
                                    $"SBG SmartProfiler files (*.shp)|*.shp{allFilter}";
                case ExportFileType.CSV: return $"Generic CSV files (*.csv)|*.csv{allFilter}";
                case ExportFileType.Ezigrade: return $"Ezigrade files (*.ezigrade)|*.ezigrade{allFilter}";
                case ExportFileType.Dxf3dFaces: return $"DXF 3D Faces (*.dxf)|*.dxf{allFilter}";
                case ExportFileType.FieldLevelXML: return $"Field Level II XML files (*.xml)|*.xml{allFilter}";
                default: return $"TCI files (*.tci)|*.tci{allFilter}"; // TCI
            }
        }

        async void onExport(object sender, RoutedEventArgs args)
        {
            // Preview mode blocks the export before any list processing or dialog happens.
            if (DisallowSave)
            {
                MessageBoxHelper.Show("You can't save data in preview mode.");
                return;
            }

            var originalSurface = default(ElevationLayerVariables);
            var designSurface = default(ElevationLayerVariables);
            var differenceSurface = default(ElevationLayerVariables);

            // Works on a copy of the list, so the removals below leave the model's list untouched.
            // Each stage removes what it claims, and whatever remains at the end is what could not
            // be exported.
            var layers = _data.List.ToList();
            // GetSurfaces picks the three surfaces out of the layer items. Any surface it does not
            // find stays null and is passed on to the exporters as null.
            ExportControlFileModel.GetSurfaces(layers.Select(l => l.Item),
                out originalSurface, out designSurface, out differenceSurface);
            layers.Remove(layers.FirstOrDefault(l => ReferenceEquals(l.Item, originalSurface)));
            layers.Remove(layers.FirstOrDefault(l => ReferenceEquals(l.Item, designSurface)));
            layers.Remove(layers.FirstOrDefault(l => ReferenceEquals(l.Item, differenceSurface)));

            // Linework is kept in two forms. geometryLayers holds the wrappers, which only the TCI
            // exporter takes, and lineworkLayers is the interface view the other exporters take.
            // lineworkLayers is a lazy projection over geometryLayers, and that list is not
            // changed after this point.
            var geometryLayers = layers.Where(l => l.Item is IExportAsLinework).ToList();
            var lineworkLayers = geometryLayers.Select(l => l.Item as IExportAsLinework);
            foreach (var lw in geometryLayers)
            {
                layers.Remove(lw);
            }

            // Markers are materialised as a list because exportEzigradeAsync and
            // produceFieldLevelXml take a List of IExportAsMarkers.
            var wayPointLayers = layers.Where(l => l.Item is IExportAsMarkers).ToList();
            var exportedPoints = wayPointLayers.Select(l => l.Item as IExportAsMarkers).ToList();
            foreach (var pt in wayPointLayers)
            {
                layers.Remove(pt);
            }

            // Leftover items only produce a warning listing their names joined by commas. The
            // export then goes on with everything that was recognised.
            if (layers.Any())
            {
                MessageBox.Show(Owner,
                    "We aren't able to export all of the selected data. We will continue to export what we can.\nNon-removed items are:" +
                    string.Join(",", layers.Select(l => l.Item.Name)));
            }

            var saveFileDialog = new SaveFileDialog();
            // Reads DataContext directly, since the _data accesses above have already made it an
            // ExportControlFileModel. The project file name without extension is the fallback when
            // no better name is found below.
            var filename = Path.GetFileNameWithoutExtension((DataContext as ExportControlFileModel).ProjVars.Filename);
            // The first polyline overlay that has at least one value supplies a name when there is
            // no named design surface.
            var designPolylineLayer =
                _data.List.FirstOrDefault(L => L.Item is PolylineOverlay p && p.Values?.Any() == true)?.Item as PolylineOverlay;
            // Name precedence is FieldLevel.xml for Field Level XML, then the design surface
            // display name, then the polyline display name, each made valid as a file name.
            // Otherwise the project name stays.
            if (_data.FileType == ExportFileType.FieldLevelXML)
            {
                filename = "FieldLevel.xml";
            }
            else if (!string.IsNullOrEmpty(designSurface?.DisplayName))
            {
                filename = FileIoHelpers.MakeValidFileName(designSurface.DisplayName);
            }
            else if (!string.IsNullOrWhiteSpace(designPolylineLayer?.DisplayName))
            {
                filename = FileIoHelpers.MakeValidFileName(designPolylineLayer.DisplayName);
            }

            saveFileDialog.FileName = filename;
            saveFileDialog.Filter = getExportFileFilter(_data.FileType);
            saveFileDialog.AddExtension = true;
            // FilterIndex is 1-based, so this selects the format's pattern rather than All files.
            // AddExtension appends that pattern's extension when the user types a name without
            // one.
            saveFileDialog.FilterIndex = 1;
            saveFileDialog.RestoreDirectory = true;
            saveFileDialog.OverwritePrompt = true;

            // A cancelled or closed dialog returns false or null, and the window stays open with
            // nothing exported.
            if (saveFileDialog.ShowDialog() != true)
            {
                return;
            }

            filename = saveFileDialog.FileName;

            // DotGPS, SHP, CSV and DXF are not awaited, because they run their work in their own
            // workers or modal dialogs and close the window themselves on success. Ezigrade, Field
            // Level XML and TCI are awaited, so their outcome is settled before this handler
            // returns.
            if (_data.FileType == ExportFileType.DotGPS)
            {
                exportDotGpsAsync(filename, originalSurface, designSurface, differenceSurface, exportedPoints,
                    lineworkLayers);
            }
            else if (_data.FileType == ExportFileType.SHP)
            {
                exportSmartProfilerAsync(filename, originalSurface, designSurface, differenceSurface, exportedPoints,
                    lineworkLayers);
            }
            else if (_data.FileType == ExportFileType.CSV)
            {
                exportCsvInBackground(filename, originalSurface, designSurface, differenceSurface, exportedPoints,
                    lineworkLayers);
            }
            else if (_data.FileType == ExportFileType.Dxf3dFaces)
            {
                // Only the design surface goes into the DXF export, so a warning appears when an
                // original or difference surface was supplied. The call below passes null for
                // both.
                if (originalSurface != null || differenceSurface != null)
                {
                    MessageBox.Show(this, "Warning: Exporting a DXF control file will only contain the design surface.",
                        "Export Control File", MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                exportDxfAsync(filename, null, designSurface, null, exportedPoints, lineworkLayers);
            }
            else if (_data.FileType == ExportFileType.Ezigrade)
            {
                await exportEzigradeAsync(filename, originalSurface, designSurface, differenceSurface, exportedPoints,
                    lineworkLayers);
            }
            else if (_data.FileType == ExportFileType.FieldLevelXML)
            {
                // The interpolation length applies only when that option is on. A null value makes
                // produceFieldLevelXml skip segment limiting.
                double? interpolateMeters = null;
                if (_data.InterpolateLines)
                {
                    interpolateMeters = _data.InterpolationMeters;
                }

                var contents = null as string;
                // Building the XML can show a master bench prompt, and it runs inside Task.Run.
                // The file is written only when content was produced. A null result covers a
                // missing UTM zone, a declined prompt or no usable origin, and in those cases the
                // window stays open, as it does when building the XML throws.
                try
                {
                    await Task.Run(() =>
                    {
                        contents =
                                produceFieldLevelXml(lineworkLayers, exportedPoints, interpolateMeters);
                        if (!string.IsNullOrEmpty(contents))
                        {
                            FileIoHelpers.SaveFile(filename, contents);
                        }
                    });
                }
                catch (Exception exception)
                {
                    // Failures while building or writing the XML are sent to telemetry and shown
                    // in a warning box.
                    TrackException(exception);
                    MessageBox.Show(@"Export to Field Level XML has failed: " + exception.Message, @"Field Level XML Export",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // contents is assigned inside the task before the await completes, so it can be
                // read here. Cached values are saved only when a file was actually written.
                if (!string.IsNullOrEmpty(contents))
                {
                    SaveCachableValues(_data);
                    Close();
                }
            }
            else
            {
                await exportTciAsync(filename, originalSurface, designSurface, differenceSurface, exportedPoints,
                    geometryLayers);
            }
        }

        /// <summary>
        /// Builds two meshes with the same vertex layout, one for existing ground and one for the
        /// design, and saves them with the markers and linework. The user first picks a projection,
        /// then simplification options for a combined raster. Cancelling either dialog returns
        /// early, which leaves the window open and saves no cached values.
        /// </summary>
        async Task
                exportEzigradeAsync(
                        string filename,
                        ElevationLayerVariables
                                originalSurface,
                        ElevationLayerVariables
                                designSurface,
                        ElevationLayerVariables
                                differenceSurface,
                        [NotNull] [ItemNotNull]
                        List<IExportAsMarkers>
                                exportedPoints,
                        [NotNull] [ItemNotNull] IEnumerable<IExportAsLinework> lineworkLayers)
        {
            try
            {
                // The busy status is disposed when this block ends, including on an early return
                // or an exception.
                using (_data.BusyStatus.Start("Exporting .ezigrade"))
                {
                    var projection = new WindowSelectProjection() {Owner = this};
                    // The projection dialog starts from the original surface's UTM zone and
                    // hemisphere.
                    projection.SetProjectionToUtm(originalSurface.GridLayer.UtmZone,
                        originalSurface.GridLayer.UtmNS);
                    projection.ShowDialog();
                    if (projection.IsCancelled)
                    {
                        return;
                    }

                    var index = projection.GetSelectedProjectionInfo();
                    // The grids are cloned so that normalising them to a common layout does not
                    // alter the layers shown elsewhere.
                    var elevGrid = originalSurface?.GridLayer.Clone();
                    var designGrid = designSurface.GridLayer.Clone();
                    ExportControlFileModel.NormalizeElevationGrids(elevGrid, designGrid, differenceSurface?.GridLayer.Clone());

                    var designStore = designGrid.ToRasterStore();
                    var elevStore = elevGrid.ToRasterStore();
                    // The combined raster is the per-cell sum of the design and existing
                    // elevations. A cell missing one value takes twice the other, which keeps it
                    // on the same scale as the summed cells. For example, design 100 and existing
                    // 98 give 198, a missing design with existing 98 gives 196, and both missing
                    // give the null value.
                    var surfaceToSimplify = RasterMorphs.UnionRasters(designStore, elevStore,
                        (zDesign, nullValue1, zElevation, nullValue2) => zDesign == nullValue1 && zElevation == nullValue2
                            ? nullValue2
                            : zDesign == nullValue1
                                    ? 2 * zElevation
                                    : zElevation == nullValue2 ? 2 * zDesign : zDesign + zElevation);

                    var win = new WindowExportEzigradeOptions() { Owner = this, SurfaceToSimplify = surfaceToSimplify };
                    win.ShowDialog();
                    if (win.IsCancelled)
                    {
                        return;
                    }

                    // The offset from the options dialog goes to both elevation samplings and to
                    // SaveEzigrade, so both meshes and the saved file use the same shifted
                    // coordinates.
                    var meshOffset = win.MeshOffset;

                    // The design mesh is a copy of the simplified mesh whose heights are then
                    // taken from the design raster. Progress and cancellation go through
                    // BusyStatus.
                    var designMesh = new DMesh3(win.SimplifiedMesh, true, false, false, false);
                    designMesh = designMesh.SetMeshElevationsFrom(meshOffset, designStore.GetElevation,
                            _data.BusyStatus.ProgressChangedEventHandler,
                            _data.BusyStatus.CancellationToken);

                    // The existing-ground mesh is copied from the design mesh, so both share
                    // vertices and triangles and differ only in height.
                    var elevMesh = new DMesh3(designMesh, false, false, false, false);
                    elevMesh = elevMesh.SetMeshElevationsFrom(meshOffset, elevStore.GetElevation,
                            _data.BusyStatus.ProgressChangedEventHandler,
                            _data.BusyStatus.CancellationToken);

                    // Only the file writing runs on the thread pool. The dialogs and the mesh
                    // sampling above run on the UI thread.
                    await Task.Run(() => ExportControlFileModel.SaveEzigrade(filename, elevMesh, designMesh, meshOffset,
                            exportedPoints,
                            lineworkLayers));
                }

                // Reached only when the export finished without a cancelled dialog or an
                // exception.
                SaveCachableValues(_data);
            }
            catch (ExportControlFileException exportException)
            {
                // An export-specific failure shows its own message and title, then falls through
                // to Close without saving cached values. Other exceptions are tracked, shown, and
                // keep the window open.
                MessageBox.Show(Owner, exportException.Message, exportException.MessageSummary);
            }
            catch (Exception exception)
            {
                TrackException(exception);
                MessageBox.Show(@"Export to Ezigrade has failed: " + exception.Message, @"Ezigrade Export",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            Close();
        }

        /// <summary>
        /// Searches all marker layers for a marker labelled MB, ignoring surrounding spaces but not
        /// case. It returns that marker's position converted from the layer's UTM zone, longitude
        /// in X and latitude in Y, with the marker value as Z, and the last such marker wins. With
        /// none found, the user is asked whether to continue. Yes returns the point as newly
        /// constructed, and No returns X and Y set to double.MaxValue, which callers test as a stop
        /// signal.
        /// </summary>
        internal static XYZPoint checkForMasterBench(IEnumerable<IExportAsMarkers> exportedMarkerLayer)
        {
            // Becomes true once a marker labelled MB has been found.
            bool confirmedNoMasterBench = false;
            var mbPoint = new XYZPoint();
            foreach (var markerLayer in exportedMarkerLayer)
            {
                var markers = markerLayer.ExportMarkers();
                foreach (var marker in markers)
                {
                    var label = marker.Label;
                    var point = marker.Location;
                    if (label.Trim() != "MB")
                    {
                        continue;
                    }

                    var mbLL = CoordsConvert.ConvertUtmToLl(point, markerLayer.UtmZone, markerLayer.UtmNs);
                    mbPoint = new XYZPoint(mbLL.X, mbLL.Y, marker.Value);
                    confirmedNoMasterBench = true;
                }
            }

            if (!confirmedNoMasterBench)
            {
                var confirmContinue = ShowResult(
                    "You have not added a MasterBench (MB) to this output. This is not normally a good thing. You can add one simply by creating a point labeled 'MB' as a guide layer, and then dragging it into the control file layers list." +
                    Environment.NewLine + Environment.NewLine + "Continue anyway?", "Hang on...", MessageBoxButton.YesNo);

                mbPoint = (confirmContinue != MessageBoxResult.Yes)
                        ? new XYZPoint(double.MaxValue, double.MaxValue, 0)
                        : mbPoint;
            }

            return mbPoint;
        }

        /// <summary>
        /// Exports a Trimble Field Level II .gps file. It needs an original or cut/fill surface, a
        /// master bench (or the user's consent to go without one) and a bench height the user
        /// accepts. It then takes grids and format from WindowExportDotGpsOptions and writes the
        /// file on a BackgroundWorker, closing the window when that succeeds.
        /// </summary>
        void exportDotGpsAsync(string filename, ElevationLayerVariables originalSurface,
                ElevationLayerVariables designSurface, ElevationLayerVariables differenceSurface,
                [NotNull] [ItemNotNull] IEnumerable<IExportAsMarkers> iExportMarkers,
                [NotNull] [ItemNotNull] IEnumerable<IExportAsLinework> iExportAsLineworks)
        {
            if (originalSurface == null && differenceSurface == null)
            {
                MessageBox.Show(Owner,
                    "To export successfully you must have a design surface plus either an original surface or a cut/fill surface.");
                return;
            }

            var mbPoint = checkForMasterBench(iExportMarkers);
            // MaxValue coordinates mean the user chose not to continue without a master bench.
            if (mbPoint.X == double.MaxValue || mbPoint.Y == double.MaxValue)
            {
                return;
            }

            // Min and max start at opposite extremes so the first grid's statistics replace them.
            // Only the original and design grids feed this range, and a null surface or grid is
            // skipped.
            var minElevation = double.MaxValue;
            var maxElevation = double.MinValue;

            void statMinMax(ElevationLayerVariables surface)
            {
                var gridLayer = surface?.GridLayer;
                if (gridLayer == null)
                {
                    return;
                }

                minElevation = Math.Min(minElevation, gridLayer.Stats.Minimum);
                maxElevation = Math.Max(maxElevation, gridLayer.Stats.Maximum);
            }

            statMinMax(originalSurface);
            statMinMax(designSurface);

            // A bench with no Z, or with Z exactly 0, counts as having no elevation.
            var startingElevationNull = !mbPoint.HasZ || mbPoint.Z == 0;
            var keyPointMisplaced = mbPoint.HasZ && (mbPoint.Z > minElevation + 80 || mbPoint.Z < maxElevation - 80);
            if (startingElevationNull || keyPointMisplaced)
            {
                var warning = "A Trimble .gps file does oddball things if the MB height does not have an actual elevation in it. Yours is set to 0.";
                if (keyPointMisplaced)
                {
                    // The reported distance is the larger of the gaps to the lowest and the
                    // highest elevation. For example, an MB of 150 with a range of 100 to 300
                    // gives max(50, 150) = 150.
                    var awayFromRange = Math.Max(mbPoint.Z - minElevation, maxElevation - mbPoint.Z);

                    warning = "A Trimble .gps file does oddball things if the MB height is far from your elevations. Yours is set to " +
                                    Units.FormatAsChosenLengthUnits(mbPoint.Z) + " which is " + Units.FormatAsChosenLengthUnits(awayFromRange) +
                                    " from some elevation points.";
                }

                // The default button is No, so pressing Enter abandons the export.
                if (MessageBox.Show(this.Owner, warning + "\nAre you sure you want to do this?",
                        "Here be dragons", MessageBoxButton.YesNo, MessageBoxImage.Warning,
                        MessageBoxResult.No) == MessageBoxResult.No)
                {
                    return;
                }
            }

            // The options window receives all three surfaces and the bench, and its results supply
            // the grids that are actually written.
            var exportOptionsWin = new WindowExportDotGpsOptions(originalSurface, designSurface, differenceSurface,
                    mbPoint) {Owner = this};
            TrackFeature("Export Control File", "Export", ".gps");
            exportOptionsWin.ShowDialog();

            if (exportOptionsWin.IsCancelled)
            {
                return;
            }

            var designGrid = exportOptionsWin.DesignGrid;
            var cutFillGrid = exportOptionsWin.CutFillGrid;
            // Only the Field Level II Plus design machine control type may go past the maximum
            // storage size.
            var canExceedMaxStorageSize =
                    exportOptionsWin.FieldLevelIIType == FieldLevelIITypes.FieldLevelIIPlusDesignMachineControl;

            // exception is written inside DoWork and read in RunWorkerCompleted, which
            // BackgroundWorker raises after DoWork has ended.
            Exception exception = null;
            _data.BusyStatus.Start("Exporting .gps", false, null, 0, true);
            var backgroundWorker = new BackgroundWorker();
            backgroundWorker.DoWork += (s, a) =>
            {
                try
                {
                    var geometryLayers = new List<List<Point>>();
                    foreach (var io in iExportAsLineworks)
                    {
                        // AB lines are exported as a 2 m triangle at point A, a 1.5 m square at
                        // point B, and then each of their lines.
                        if (io is ABLinesOverlay abLines)
                        {
                            geometryLayers.Add(makeTriangle(abLines.PointAUtm, 2));
                            geometryLayers.Add(makeSquare(abLines.PointBUtm, 1.5));
                            foreach (var abLine in abLines.GetLines())
                            {
                                geometryLayers.Add(abLine.ToList());
                            }
                        }
                        else
                        {
                            // Other linework is flattened to 2D point lists, one list per path.
                            var newLineworks =
                                    io.ExportAsLinework().Select(linework => linework.Path.To2dPoints().ToList());

                            geometryLayers.AddRange(newLineworks);
                        }
                    }

                    var foundMasterBench = false;
                    var benchmarks = new List<XYZPoint>();
                    var markers = iExportMarkers.SelectMany(m => m.ExportMarkers());
                    foreach (var marker in markers)
                    {
                        var label = marker.Label;
                        var position = new XYZPoint(marker.Location, marker.Value);

                        // The master bench itself is skipped when its label is MB and its value
                        // matches the bench Z to two decimals; 101.234 and 101.2349 both round to
                        // 101.23. An MB marker with a different height stays in as a benchmark.
                        if (label.Trim().Equals("MB") && Math.Round(position.Z, 2) == Math.Round(mbPoint.Z, 2))
                        {
                            continue;
                        }

                        if (foundMasterBench)
                        {
                            if (marker.Symbol is PointTypes pt)
                            {
                                var ptPoint = position.ToPoint();
                                List<Point> geometryPoint;
                                switch (pt)
                                {
                                    case PointTypes.Circle:
                                        geometryPoint = makeTriangle(ptPoint, 2);
                                        break;
                                    case PointTypes.Octagon:
                                        geometryPoint = makeRegularPolygon(ptPoint, 2);
                                        break;
                                    case PointTypes.UpPointingTriangle:
                                        geometryPoint = makeSquare(ptPoint, 1.5);
                                        break;
                                    case PointTypes.DownPointingTriangle:
                                        geometryPoint = makeTriangle(ptPoint, 2);
                                        break;
                                    case PointTypes.LeftPointingTriangle:
                                        geometryLayers.Add(makeDiagonal(ptPoint, true, 2));
                                        geometryPoint = makeDiagonal(ptPoint, false, 2);
                                        break;
                                    case PointTypes.RightPointingTriangle:
                                        geometryLayers.Add(makeAxisLine(ptPoint, true, 2));
                                        geometryPoint = makeAxisLine(ptPoint, false, 2);
                                        break;
                                    default: geometryPoint = makeTriangle(ptPoint, 2); break;
                                }

                                geometryLayers.Add(geometryPoint);
                            }
                            else
                            {
                                var benchmark = new XYZPoint(marker.Location, marker.Value);
                                benchmark.Tag = marker.Label;
                                benchmarks.Add(benchmark);
                            }
                        }
                        else
                        {
                            // Each kept marker becomes a benchmark tagged with its label.
                            var benchmark = new XYZPoint(marker.Location, marker.Value);
                            benchmark.Tag = marker.Label;
                            benchmarks.Add(benchmark);
                        }
                    }

                    // The row direction is passed as 0 degrees.
                    exportAsTrimbleDotGpsFile(filename, designGrid, cutFillGrid, mbPoint, geometryLayers, benchmarks,
                            0, canExceedMaxStorageSize);
                }
                catch (ExportControlFileException exportException)
                {
                    // Exceptions are stored rather than rethrown so the completion handler can
                    // report them. Export-specific ones are not sent to telemetry.
                    exception = exportException;
                }
                catch (Exception e)
                {
                    TrackException(e);
                    exception = e;
                }
            };
            backgroundWorker.RunWorkerCompleted += (s, a) =>
            {
                // The busy indicator is cleared before any reporting, on both the failure and
                // success paths.
                _data.BusyStatus.FinishAndResetCancelled();
                if (exception != null)
                {
                    // An ExportControlFileException supplies its own title in place of this
                    // default.
                    var messageSummary = "Trimble Field Level II Export";
                    if (exception is ExportControlFileException exportException)
                    {
                        messageSummary = exportException.MessageSummary;
                    }

                    MessageBox.Show(Owner,
                        "Export to Trimble Field Level II file has failed: " + exception.Message,
                        messageSummary,
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                SaveCachableValues(_data);
                Close();
            };
            backgroundWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Opens the DXF export dialog with the design surface, markers and linework, preset to the
        /// chosen file name and a WGS84 projection, and that dialog does the writing. This runs
        /// synchronously, and it closes this window only when the dialog reports success.
        /// </summary>
        void exportDxfAsync(string filename, ElevationLayerVariables originalSurface,
                ElevationLayerVariables designSurface, ElevationLayerVariables differenceSurface,
                [NotNull] [ItemNotNull] IEnumerable<IExportAsMarkers> iExportAsMasters,
                [NotNull] [ItemNotNull] IEnumerable<IExportAsLinework> iExportAsLineworks)
        {
            // Without a design surface there is nothing to export, so the user is told and the
            // window stays open.
            if (designSurface == null)
            {
                MessageBox.Show(Owner, "To export successfully you must have a design surface.");
                return;
            }

            TrackFeature("Export Control File", "Export", "DXF", "Window", "Issue",
                "Export *.dxf just has design surface.");
            var exportDxfWin = new WindowExportDxf()
            {
                Owner = this,
                ToExport = designSurface,
                Markers = iExportAsMasters.ToList(),
                Lines = iExportAsLineworks.ToList()
            };
            exportDxfWin.CoordinateParameters.SetProjectionToWgs84();
            exportDxfWin.PresetFileName(filename).ShowDialog();

            if (exportDxfWin.Succeeded)
            {
                SaveCachableValues(_data);
                Close();
            }
        }

        /// <summary>
        /// Returns a closed, upward-pointing equilateral triangle with side sizeMeters centred on
        /// center. 0.5774 is about 1/√3, the distance from centre to corner for a unit side. With
        /// size 2 the apex is 1.1548 above center, and the base corners sit 1 to each side and
        /// 0.5774 below.
        /// </summary>
        static List<Point> makeTriangle(Point center, double sizeMeters)
        {
            var thlf = sizeMeters / 2.0;
            var yo = 0.5774 * sizeMeters;

            var geometryTriangle = new List<Point>(4)
            {
                new Point(center.X, center.Y + yo),
                new Point(center.X + thlf, center.Y - yo / 2.0),
                new Point(center.X - thlf, center.Y - yo / 2.0)
            };

            geometryTriangle.Add(geometryTriangle[0]); // closed polygon

            return geometryTriangle;
        }

        /// <summary>
        /// Returns a closed axis-aligned square of side sizeMeters around center, with corners
        /// listed clockwise from top-left. Size 1.5 puts each corner 0.75 from center on both axes,
        /// and repeating the first corner gives five points.
        /// </summary>
        static List<Point> makeSquare(Point center, double sizeMeters)
        {
            var h = sizeMeters / 2.0;
            var geometrySquare = new List<Point>(5)
            {
                new Point(center.X - h, center.Y + h),
                new Point(center.X + h, center.Y + h),
                new Point(center.X + h, center.Y - h),
                new Point(center.X - h, center.Y - h)
            };

            geometrySquare.Add(geometrySquare[0]); // closed polygon

            return geometrySquare;
        }

        /// <summary>
        /// Returns an open two-point segment across a square of side sizeMeters. With left it runs
        /// from bottom-right to top-left, otherwise from bottom-left to top-right, so the two calls
        /// together draw an X.
        /// </summary>
        static List<Point> makeDiagonal(Point center, bool left, double sizeMeters)
        {
            var h = sizeMeters / 2.0;

            return new List<Point>()
            {
                new Point(center.X + (left ? -h : h), center.Y - h),
                new Point(center.X + (left ? h : -h), center.Y + h)
            };
        }

        /// <summary>
        /// Returns an open two-point segment of length sizeMeters through center, either horizontal
        /// or vertical. Both calls together draw a plus sign.
        /// </summary>
        static List<Point> makeAxisLine(Point center, bool horizontal, double sizeMeters)
        {
            var h = sizeMeters / 2.0;
            if (horizontal)
            {
                return new List<Point>()
                {
                    new Point(center.X - h, center.Y),
                    new Point(center.X + h, center.Y),
                };
            }

            {
                return new List<Point>()
                {
                    new Point(center.X, center.Y - h),
                    new Point(center.X, center.Y + h),
                };
            }
        }

        /// <summary>
        /// Returns a closed regular polygon with count vertices on a circle of diameter sizeMeters.
        /// Angles run from north toward east (X uses sine, Y uses cosine), so the first vertex is
        /// straight above center and the rest follow clockwise. With count 8 and size 2 the
        /// vertices lie 1 away at 0°, 45°, 90° and so on, and repeating the first vertex gives
        /// count + 1 points.
        /// </summary>
        static List<Point> makeRegularPolygon(Point center, double sizeMeters, int count = 8)
        {
            var r = 0.5 * sizeMeters;
            var increment = (2.0 * Math.PI) / count;
            var result = new List<Point>(capacity: count + 1);
            for (var i = 0; i < count; i++)
            {
                var angle = increment * i;
                var newX = center.X + r * Math.Sin(angle);
                var newY = center.Y + r * Math.Cos(angle);
                result.Add(new Point(newX, newY));
            }

            result.Add(result[0]);
            return result;
        }

        /// <summary>
        /// Returns the centre of the 3D bounding box of every linework point; X from 10 to 20 gives
        /// 15. When there are no points, minX stays at double.MaxValue and null is returned.
        /// </summary>
        static XYZPoint getMidRangeFrom(IEnumerable<IExportAsLinework> linework)
        {
            XYZPoint midRange = null;
            var minZ = double.MaxValue;
            var maxZ = double.MinValue;
            var minY = double.MaxValue;
            var maxY = double.MinValue;
            var minX = double.MaxValue;
            var maxX = double.MinValue;
            foreach (var layer in linework)
            {
                foreach (var path in layer.ExportAsLinework())
                {
                    foreach (var point in path.Path)
                    {
                        minX = Math.Min(minX, point.X);
                        maxX = Math.Max(maxX, point.X);
                        minY = Math.Min(minY, point.Y);
                        maxY = Math.Max(maxY, point.Y);
                        minZ = Math.Min(minZ, point.Z);
                        maxZ = Math.Max(maxZ, point.Z);
                    }
                }
            }

            if (minX != double.MaxValue)
            {
                midRange = new XYZPoint(0.5 * (minX + maxX), 0.5 * (minY + maxY), 0.5 * (minZ + maxZ));
            }

            return midRange;
        }

        /// <summary>
        /// Works like the linework overload but over marker locations, with each marker value as Z.
        /// It returns null when there are no markers.
        /// </summary>
        static XYZPoint getMidRangeFrom(IEnumerable<IExportAsMarkers> markers)
        {
            XYZPoint midRange = null;
            var minZ = double.MaxValue;
            var maxZ = double.MinValue;
            var minY = double.MaxValue;
            var maxY = double.MinValue;
            var minX = double.MaxValue;
            var maxX = double.MinValue;
            foreach (var layer in markers)
            {
                foreach (var marker in layer.ExportMarkers())
                {
                    var position = new XYZPoint(marker.Location, marker.Value);
                    minX = Math.Min(minX, position.X);
                    maxX = Math.Max(maxX, position.X);
                    minY = Math.Min(minY, position.Y);
                    maxY = Math.Max(maxY, position.Y);
                    minZ = Math.Min(minZ, position.Z);
                    maxZ = Math.Max(maxZ, position.Z);
                }
            }

            if (minX != double.MaxValue)
            {
                midRange = new XYZPoint(0.5 * (minX + maxX), 0.5 * (minY + maxY), 0.5 * (minZ + maxZ));
            }

            return midRange;
        }

        /// <summary>
        /// Builds a Field Level XML document in which every benchmark and section-line point is
        /// given as east and north distances from an origin. The UTM zone comes from the first
        /// polyline overlay, or else the first point overlay. The origin is the master bench, or
        /// else the midpoint of the linework, or else the midpoint of the markers. Returns null
        /// when there is no zone, when the user declines to go without a master bench, or when no
        /// origin is found.
        /// </summary>
        internal static string produceFieldLevelXml(IEnumerable<IExportAsLinework> linework,
                List<IExportAsMarkers> exportedPoints,
                double? interpolateMeters)
        {
            // -1 marks that no zone was found, and only a positive zone is used.
            var utmZone = -1;
            var utmNs = "N";

            var poly = linework.FirstOrDefault(L => L is PolylineOverlay) as PolylineOverlay;
            if (poly != null)
            {
                utmZone = poly.UtmZone;
                utmNs = poly.UtmNs;
            }
            else
            {
                var point = exportedPoints.FirstOrDefault(M => M is PointOverlay) as PointOverlay;
                if (point != null)
                {
                    utmZone = point.UtmZone;
                    utmNs = point.UtmNs;
                }
            }

            if (utmZone <= 0)
            {
                return null;
            }

            var masterUTM = checkForMasterBench(exportedPoints);
            var minUTM = new XYZPoint(0, 0, 0);
            if (masterUTM.X == double.MaxValue || masterUTM.Y == double.MaxValue)
            {
                return null;
            }

            // An all-zero result from checkForMasterBench is treated as having no master bench.
            var noValue = masterUTM.X == 0 && masterUTM.Y == 0 && masterUTM.Z == 0;
            if (!noValue)
            {
                // The bench comes back as longitude and latitude, so it is projected back into the
                // chosen zone to act as the UTM origin, keeping its elevation as Z.
                var masterPoint = CoordsConvert.ConvertLlToUtm(masterUTM.Y, masterUTM.X, utmZone, utmNs);
                minUTM.X = masterPoint.X;
                minUTM.Y = masterPoint.Y;
                minUTM.Z = masterUTM.Z;
            }

            if (noValue && linework.Any())
            {
                minUTM = getMidRangeFrom(linework) ?? minUTM;
            }

            // The marker fallback is used only when linework gave nothing; getMidRangeFrom returns
            // null on empty input, and minUTM then stays at 0,0,0.
            if (noValue && minUTM.X == 0 && minUTM.Y == 0 && minUTM.Z == 0 && exportedPoints.Any())
            {
                minUTM = getMidRangeFrom(exportedPoints) ?? minUTM;
            }

            // Still all zero here means there was no bench and no geometry to centre on.
            if (minUTM.X == 0 && minUTM.Y == 0 && minUTM.Z == 0)
            {
                return null;
            }

            // The origin is stored as geographic coordinates, with the converted point's X going
            // to lon and its Y to lat.
            var masterLL = CoordsConvert.ConvertUtmToLl(minUTM, utmZone, utmNs);

            var fieldLevelXml = new field_level();
            var origin = new field_levelOrigin();
            fieldLevelXml.origin = origin;
            origin.lon = masterLL.X;
            origin.lat = masterLL.Y;
            origin.alt = minUTM.Z;
            // The GPS offset and the transform are written as zero vectors.
            origin.gps_offset = new field_levelOriginGps_offset() {x = 0, y = 0, z = 0};
            origin.transform = new field_levelOriginTransform() {x = 0, y = 0, z = 0};

            var survey = new field_levelSurvey();
            fieldLevelXml.survey = survey;

            var benchmarks = new List<field_levelSurveyBenchmarkPT>();
            var allMarkers = exportedPoints.SelectMany(p => p.ExportMarkers());
            foreach (var marker in allMarkers)
            {
                var benchmark = newBenchmarkPt(new XYZPoint(marker.Location, marker.Value),
                        masterLL, utmZone, utmNs);
                // Duplicate labels get a numeric suffix until the name is unique, so three markers
                // labelled A become A, A1 and A2. A suffixed name that is already taken moves on
                // to the next number.
                var suffix = 0;
                var suggestion = marker.Label;
                while (benchmarks.Any(M => M.id == suggestion))
                {
                    ++suffix;
                    suggestion = $"{marker.Label}{suffix}";
                }

                benchmark.id = suggestion;
                benchmarks.Add(benchmark);
            }

            survey.benchmarks = benchmarks.ToArray();

            // Each path, not each layer, becomes one section line and one design. Their ids run
            // FW0000000001, FW0000000002 and so on, since D10 pads to ten digits.
            var fwCount = 1;
            var section_lines = new List<field_levelSurveySection_line>();
            var designs = new List<field_levelAutoslope_design>();
            foreach (var layer in linework)
            {
                foreach (var path in layer.ExportAsLinework())
                {
                    var section_line_name = path.Label;
                    var section = new field_levelSurveySection_line() {name = section_line_name};
                    section.id = $"FW{fwCount:D10}";
                    var ptsInUtm = path.Path.Select(pt => new XYZPoint(pt.X, pt.Y, pt.Z)).ToList();
                    var totalLength = PolyLineUtils.LengthOfPolyline(ptsInUtm);
                    // Douglas-Peucker runs first with a tolerance of 0.001 in the points' units,
                    // so nearly straight runs collapse toward their ends before any interpolation.
                    ptsInUtm =
                            LineSimplifier.DouglasPeuckerReduction3D(ptsInUtm, 0.001).ToList();

                    // When interpolation is on, the reduced polyline and the interpolation length
                    // in metres are passed to LimitSegmentLength.
                    if (interpolateMeters != null)
                    {
                        var meters = interpolateMeters.GetValueOrDefault();
                        ptsInUtm = PolyLineUtils.LimitSegmentLength(ptsInUtm, meters).ToList();
                    }

                    section.pt = ptsInUtm.Select(ptUTM => newSectionPt(ptUTM, masterLL, utmZone, utmNs)).ToArray();

                    // Each section line gets a design that refers to it by id, with fixed slope
                    // and depth settings and its last point marked as the outlet.
                    var design = new field_levelAutoslope_design()
                    {
                        section_line = section.id,
                        min_slope = 0,
                        min_depth = -1,
                        optimal_depth = 0,
                        max_depth = 1,
                        filter_level = 0,
                        outlet_depth = 0,
                        optimal_to_outlet = 0,
                        last_pt_outlet = true,
                        pipe_type = null
                    };

                    section_lines.Add(section);
                    designs.Add(design);
                    ++fwCount;
                }
            }

            fieldLevelXml.survey.section_lines = section_lines.ToArray();
            fieldLevelXml.designs = designs.ToArray();

            // When the serialized text starts with a UTF-16 XML declaration followed by CRLF,
            // matched ignoring case, that text is cut off, so the returned string carries no
            // declaration claiming UTF-16. Any other opening is left as it is.
            var xmlExport = FileIoHelpers.SerializeToString(fieldLevelXml, true);
            var badEncodingTag = "<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n";
            if (xmlExport.StartsWith(badEncodingTag, true, CultureInfo.InvariantCulture))
            {
                xmlExport = xmlExport.Substring(badEncodingTag.Length);
            }

            return xmlExport;
        }

        /// <summary>
        /// Turns a UTM point into an east/north offset from the master location. The Vincenty
        /// distance d and initial bearing from mbLL give x = sin(bearing)·d and y = cos(bearing)·d.
        /// For example, 10 m at 90° gives x 10, y 0, and at 180° gives x 0, y -10. Z is copied
        /// unchanged.
        /// </summary>
        static field_levelSurveyBenchmarkPT newBenchmarkPt(XYZPoint ptUTM, Point mbLL, int utmZone, string utmNs)
        {
            var benchLL = CoordsConvert.ConvertUtmToLl(ptUTM.X, ptUTM.Y, utmZone, utmNs);
            var distance = SphericalCoordCalcs.VincentyDistance(mbLL, benchLL, out var bearingIniDeg);
            var angle = GeoCalcs.Deg2Rad(bearingIniDeg);
            return new field_levelSurveyBenchmarkPT()
            {
                x = Math.Sin(angle) * distance,
                y = Math.Cos(angle) * distance,
                z = ptUTM.Z
            };
        }

        /// <summary>
        /// Uses the same conversion as newBenchmarkPt, producing a section-line point instead.
        /// </summary>
        static field_levelSurveySection_linePT newSectionPt(XYZPoint ptUTM, Point mbLL, int utmZone, string utmNs)
        {
            var ptLL = CoordsConvert.ConvertUtmToLl(ptUTM.X, ptUTM.Y, utmZone, utmNs);
            var distance = SphericalCoordCalcs.VincentyDistance(mbLL, ptLL, out var bearingIniDeg);
            var angle = GeoCalcs.Deg2Rad(bearingIniDeg);
            return new field_levelSurveySection_linePT()
            {
                x = Math.Sin(angle) * distance,
                y = Math.Cos(angle) * distance,
                z = ptUTM.Z
            };
        }

        /// <summary>
        /// Writes a TCI file on the thread pool, passing the wrapped geometry layers rather than
        /// the linework view, under a busy status that ends with the using block. Export-specific
        /// failures are shown, and the window still saves cached values and closes. Other failures
        /// are tracked, shown, and leave it open.
        /// </summary>
        async Task exportTciAsync(string filename, ElevationLayerVariables originalSurface,
                ElevationLayerVariables designSurface, ElevationLayerVariables differenceSurface,
                [NotNull] [ItemNotNull] IEnumerable<IExportAsMarkers> exportedPoints,
                [NotNull] [ItemNotNull] IEnumerable<Wrapper> geometryLayers)
        {
            try
            {
                using (_data.BusyStatus.Start("Exporting .tci"))
                {
                    await Task.Run(() =>
                    {
                        ExportControlFileModel.SaveTCI(filename, originalSurface, designSurface, differenceSurface,
                                exportedPoints, geometryLayers);
                    });
                }
            }
            catch (ExportControlFileException exportException)
            {
                MessageBox.Show(Owner, exportException.Message, exportException.MessageSummary);
            }
            catch (Exception exception)
            {
                TrackException(exception);
                MessageBox.Show(@"Export to TCI has failed: " + exception.Message, @"TCI Export",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            SaveCachableValues(_data);
            Close();
        }

        /// <summary>
        /// Exports surfaces only, so any marker or linework makes the worker store an
        /// OperationCanceledException, which is reported through the usual failure message. The UTM
        /// zone and hemisphere come from the design grid, and the original and difference grids may
        /// be null.
        /// </summary>
        void exportSmartProfilerAsync(string filename, ElevationLayerVariables originalSurface,
                ElevationLayerVariables designSurface, ElevationLayerVariables differenceSurface,
                [NotNull] [ItemNotNull] IEnumerable<IExportAsMarkers> exportedPoints,
                [NotNull] [ItemNotNull] IEnumerable<IExportAsLinework> geometryLayers)
        {
            Exception exception = null;
            _data.BusyStatus.Start("Exporting .shp", false, null, 0, true);
            var backgroundWorker = new BackgroundWorker();
            backgroundWorker.DoWork += (s, a) =>
            {
                try
                {
                    if (exportedPoints?.Any() == true)
                    {
                        exception = new OperationCanceledException(
                                "The SBG SmartProfiler format does not currently support points.");
                        return;
                    }

                    if (geometryLayers?.Any() == true)
                    {
                        exception = new OperationCanceledException(
                                "The SBG SmartProfiler format does not currently support linework.");
                        return;
                    }

                    // Absent original or difference surfaces are passed through as null grids.
                    var originalSerializedLayer = originalSurface?.GridLayer;
                    var differenceSerializedLayer = differenceSurface?.GridLayer;

                    ExportControlFileModel.SaveSmartProfiler(filename,
                            designSurface.GridLayer.UtmZone, designSurface.GridLayer.UtmNS,
                            originalSerializedLayer, designSurface.GridLayer, differenceSerializedLayer);
                }
                catch (ExportControlFileException exportException)
                {
                    exception = exportException;
                }
                catch (Exception e)
                {
                    TrackException(e);
                    exception = e;
                }
            };
            // Runs after DoWork returns, including after the early returns above, so the busy
            // indicator is always finished here.
            backgroundWorker.RunWorkerCompleted += (s, a) =>
            {
                _data.BusyStatus.FinishAndResetCancelled();
                if (exception != null)
                {
                    var messageSummary = "SmartProfiler Export";
                    if (exception is ExportControlFileException exportException)
                    {
                        messageSummary = exportException.MessageSummary;
                    }

                    MessageBox.Show(Owner, "Export to SBG SmartProfiler has failed: " + exception.Message,
                        messageSummary, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                SaveCachableValues(_data);
                Close();
            };
            backgroundWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Follows the same flow as the SmartProfiler export, writing CSV from the same grids and
        /// rejecting markers and linework the same way.
        /// </summary>
        void exportCsvInBackground(string filename, ElevationLayerVariables originalSurface,
                ElevationLayerVariables designSurface, ElevationLayerVariables differenceSurface,
                [NotNull] [ItemNotNull] IEnumerable<IExportAsMarkers> exportedPoints,
                [NotNull] [ItemNotNull] IEnumerable<IExportAsLinework> geometryLayers)
        {
            Exception exception = null;
            _data.BusyStatus.Start("Exporting .csv", false, null, 0, true);
            var backgroundWorker = new BackgroundWorker();
            backgroundWorker.DoWork += (s, a) =>
            {
                try
                {
                    // Points or linework stop the export with a message rather than being left out
                    // of the file.
                    if (exportedPoints?.Any() == true)
                    {
                        exception = new OperationCanceledException(
                                "The CSV format does not currently support points.");
                        return;
                    }

                    if (geometryLayers?.Any() == true)
                    {
                        exception = new OperationCanceledException(
                                "The CSV format does not currently support linework.");
                        return;
                    }

                    var originalSerializedLayer = originalSurface?.GridLayer;
                    var differenceSerializedLayer = differenceSurface?.GridLayer;

                    ExportControlFileModel.SaveCsv(filename,
                            designSurface.GridLayer.UtmZone, designSurface.GridLayer.UtmNS,
                            originalSerializedLayer, designSurface.GridLayer, differenceSerializedLayer);
                }
                catch (ExportControlFileException exportException)
                {
                    exception = exportException;
                }
                catch (Exception e)
                {
                    TrackException(e);
                    exception = e;
                }
            };
            // Clears the busy indicator, then either reports the stored exception or saves cached
            // values and closes the window.
            backgroundWorker.RunWorkerCompleted += (s, a) =>
            {
                _data.BusyStatus.FinishAndResetCancelled();
                if (exception != null)
                {
                    var messageSummary = "CSV Export";
                    if (exception is ExportControlFileException exportException)
                    {
                        messageSummary = exportException.MessageSummary;
                    }

                    MessageBox.Show(Owner, "Export to CSV has failed: " + exception.Message, messageSummary,
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                SaveCachableValues(_data);
                Close();
            };

            backgroundWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Passes everything to SaveTrimbleDotGps, with null as its last argument, and turns the
        /// result into user feedback.
        /// </summary>
        void exportAsTrimbleDotGpsFile(string filename, SerializableGridLayer designGridLayer,
                SerializableGridLayer differenceGridLayer,
                XYZPoint mbPoint, [NotNull] [ItemNotNull] List<List<Point>> regionPolylines,
                List<XYZPoint> benchmarks,
                double rowDirectionDegrees, bool canExceedMaxStorageSize = false)
        {
            var result = ExportControlFileModel.SaveTrimbleDotGps(filename, designGridLayer, differenceGridLayer,
                    mbPoint, canExceedMaxStorageSize, regionPolylines, benchmarks, rowDirectionDegrees,
                    null);
            // Only a size failure tells the user anything; other results are ignored, and the
            // caller still closes the window. This runs on the worker thread, so
            // the message box is shown from there.
            switch (result)
            {
                case SaveDotGpsFileResults.Success:
                    break;
                case SaveDotGpsFileResults.FailedDueToSizeConstraints:
                    MessageBox.Show(Owner,
                        "It seems that your file was too large. Try increasing the pixel size a bit more, or splitting the design into subsections.");
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Closes the window without exporting or saving cached values.
        /// </summary>
        void onCancel(object sender, RoutedEventArgs args)
        {
            Close();
        }
    }
}
