/*
 * Exports elevation layers to a LandXML file, as either raw grid points or triangulated TIN
 * surfaces, or to an STL mesh file. When ExportLayers is assigned, each layer's grid is
 * triangulated into a full-resolution mesh whose XY coordinates are relative to one shared origin.
 * Changing TriangulationQuality clears the cached simplified meshes and kicks a throttle. The
 * throttle re-simplifies the meshes in the background and measures how far they deviate from the
 * grid. On OK the user picks a file, and the export reuses the cached simplified meshes or
 * simplifies on the spot. Worker-thread progress reaches BusyStatus through the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using CommonLib;
using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using DotSpatial.Projections;
using Microsoft.Win32;

using MapLib;


using g3;
using ControlLayerManagement;
using DotSpatialHelpers;

using System.Xml;


namespace ControlGradeDesign.Windows
{
    /// <summary>
    /// Interaction logic for WindowExportLandXml.xaml
    /// </summary>
    public partial class WindowExportLandXml : Window
    {
        #region Properties

        /// <summary>
        /// Registered under the name "ExportLayers", not "ToExport". Assigning a new list runs
        /// toExportProperty_Changed, which rebuilds every mesh and throws if the list holds no
        /// elevation layer.
        /// </summary>
        public static readonly DependencyProperty ToExportProperty = DependencyProperty.Register("ExportLayers",
            typeof(List<LayerVariables>), typeof(WindowExportLandXml),
            new PropertyMetadata(null, toExportProperty_Changed));

        public List<LayerVariables> ExportLayers
        {
            get => (List<LayerVariables>)GetValue(ToExportProperty);
            set => SetValue(ToExportProperty, value);
        }

        public static readonly DependencyProperty BusyStatusProperty = DependencyProperty.Register("BusyStatus",
            typeof(BusyStatus), typeof(WindowExportLandXml));

        public BusyStatus BusyStatus
        {
            // The BusyStatus is created lazily on the first read and stored through the setter, so
            // every later read returns that same instance.
            get => (BusyStatus)GetValue(BusyStatusProperty) ?? (BusyStatus = new BusyStatus());
            set => SetValue(BusyStatusProperty, value);
        }
        /// <summary>
        /// When true, the export writes grid cells as CgPoint elements instead of triangulated
        /// surfaces. It also removes the STL choice from the save dialog filter.
        /// </summary>
        public static readonly DependencyProperty ExportPointsProperty = DependencyProperty.Register("ExportPoints",
            typeof(bool), typeof(WindowExportLandXml), new PropertyMetadata(false));

        public bool ExportPoints
        {
            get => (bool)GetValue(ExportPointsProperty);
            set => SetValue(ExportPointsProperty, value);
        }
        /// <summary>
        /// The default of 100 is the value that skips error measurement in SimplifyTheMeshes. The
        /// 1..100 clamp lives only in the CLR setter, so a binding or a direct SetValue call
        /// bypasses it.
        /// </summary>
        public static readonly DependencyProperty TriangulationQualityProperty = DependencyProperty.Register("TriangulationQuality",
            typeof(double), typeof(WindowExportLandXml), new PropertyMetadata(100.0, onTriangulationQualityProperty_Changed));

        public double TriangulationQuality
        {
            get => (double)GetValue(TriangulationQualityProperty);
            set => SetValue(TriangulationQualityProperty, Math.Max(1, Math.Min(value, 100)));
        }
        /// <summary>
        /// Clears SimplifiedMeshes at once, so an export started before the throttle fires cannot
        /// save meshes simplified for the old quality. It then schedules previewQuality_Elapsed
        /// through the throttle.
        /// </summary>
        private static void onTriangulationQualityProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is WindowExportLandXml window)
            {
                // pre-emptively reset SimplifiedMeshes
                window.SimplifiedMeshes = null;
                window.SimplifyThrottle.Kick();
            }
        }

        /// <summary>
        /// Created in the Loaded handler and wired to previewQuality_Elapsed. Cancelling it in
        /// buttonOk_Click stops a pending preview simplification.
        /// </summary>
        public static readonly DependencyProperty SimplifyThrottleProperty = DependencyProperty.Register("SimplifyThrottle",
            typeof(DispatcherThrottle), typeof(WindowExportLandXml));

        public DispatcherThrottle SimplifyThrottle
        {
            get => (DispatcherThrottle)GetValue(SimplifyThrottleProperty);
            set => SetValue(SimplifyThrottleProperty, value);
        }
        /// <summary>
        /// Set by previewQuality_Elapsed to the summed absolute error volume divided by the covered
        /// area, both in the chosen units. In effect it is the mean vertical deviation of the
        /// simplified surfaces.
        /// </summary>
        public static readonly DependencyProperty ErrorDirtPerAreaChosenUnitsProperty = DependencyProperty.Register("ErrorDirtPerAreaChosenUnits",
            typeof(double), typeof(WindowExportLandXml), new PropertyMetadata(0.0));

        public double ErrorDirtPerAreaChosenUnits
        {
            get => (double)GetValue(ErrorDirtPerAreaChosenUnitsProperty);
            set => SetValue(ErrorDirtPerAreaChosenUnitsProperty, value);
        }
        /// <summary>
        /// Index-aligned with ExportLayers, with null entries for layers that have no mesh. A null
        /// list means no result is valid for the current quality, and buttonOk_Click then
        /// simplifies synchronously.
        /// </summary>
        public static readonly DependencyProperty SimplifiedMeshesProperty = DependencyProperty.Register("SimplifiedMeshes",
            typeof(List<DMesh3>), typeof(WindowExportLandXml));

        public List<DMesh3> SimplifiedMeshes
        {
            get => (List<DMesh3>)GetValue(SimplifiedMeshesProperty);
            set => SetValue(SimplifiedMeshesProperty, value);
        }
        /// <summary>
        /// Used for the default save name and the LandXML Project name. A blank value becomes
        /// "unsaved" through getSourceFileName.
        /// </summary>
        public static readonly DependencyProperty SourceFileProperty = DependencyProperty.Register("SourceFile",
            typeof(string), typeof(WindowExportLandXml));

        public string SourceFile
        {
            get => (string)GetValue(SourceFileProperty);
            set => SetValue(SourceFileProperty, value);
        }
        public static readonly DependencyProperty CoordinateParametersProperty = DependencyProperty.Register("CoordinateParameters",
            typeof(CoordinateParams), typeof(WindowExportLandXml));

        public CoordinateParams CoordinateParameters
        {
            get => (CoordinateParams)GetValue(CoordinateParametersProperty);
            set => SetValue(CoordinateParametersProperty, value);
        }
        /// <summary>
        /// Zone number followed by the hemisphere text of the first elevation layer; for example,
        /// zone 14 with "N" gives "14N".
        /// </summary>
        public static readonly DependencyProperty ProjVarUtmZoneProperty = DependencyProperty.Register("ProjVarUtmZone",
            typeof(string), typeof(WindowExportLandXml), new PropertyMetadata(string.Empty));

        public string ProjVarUtmZone
        {
            get => (string)GetValue(ProjVarUtmZoneProperty);
            set => SetValue(ProjVarUtmZoneProperty, value);
        }

        #endregion


        #region Init

        /// <summary>
        /// Full-resolution meshes, one per ExportLayers entry in the same order, with null for
        /// non-elevation layers. Their vertices are stored relative to _meshOffset, the UTM
        /// position of the first valid cell of the first elevation layer.
        /// </summary>
        internal List<DMesh3> _completeMeshes;
        Point _meshOffset = new Point(0, 0);

        public WindowExportLandXml()
        {
            InitializeComponent();

            Loaded += windowExportLandXml_Loaded;

            // Must exist before ExportLayers is assigned, because the change callback calls
            // SetProjectionToUtm on it.
            CoordinateParameters = new CoordinateParams();
        }

        private void windowExportLandXml_Loaded(object sender, RoutedEventArgs e)
        {
            // The throttle is only created once the window has loaded; until then SimplifyThrottle
            // is null.
            SimplifyThrottle =
                new DispatcherThrottle(250, previewQuality_Elapsed, true);
        }

        private static void toExportProperty_Changed(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            if (d is WindowExportLandXml window && window.ExportLayers != null)
            {
                // Triangulation runs synchronously on the UI thread each time the list is
                // replaced.
                window.PopulateMeshesFrom(window.ExportLayers);

                ElevationLayerVariables firstElevationLayer = window.ExportLayers.FirstOrDefault((el) => el is ElevationLayerVariables) as ElevationLayerVariables;

                if (firstElevationLayer != null)
                {
                    window.ProjVarUtmZone = firstElevationLayer.GridLayer.UtmZone.ToString() + firstElevationLayer.GridLayer.UtmNS;
                    window.CoordinateParameters.SetProjectionToUtm(firstElevationLayer.GridLayer.UtmZone, firstElevationLayer.GridLayer.UtmNS);
                }
                else
                {
                    // Thrown from inside the property-change callback, so it surfaces at whatever
                    // code assigned ExportLayers.
                    throw new Exception("None of the layers you are exporting are elevation related. We can't do this...");
                }
            }
        }

        /// <summary>
        /// Asks for a target file, then writes points, STL or LandXML surfaces on a worker thread
        /// while BusyStatus shows progress. The window closes after every outcome, including a
        /// cancelled dialog and a failed export.
        /// </summary>
        private async void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            // Configure save file dialog box
            SaveFileDialog dlg = new SaveFileDialog
            {
                Filter = ExportPoints ? "LandXML files (*.xml)|*.xml|All files (*.*)|*.*" :
                                        "LandXML files (*.xml)|*.xml|Stereolithography files (*.stl)|*.stl|All files (*.*)|*.*", // Filter files by extension 
                AddExtension = true,
                FileName = System.IO.Path.GetFileNameWithoutExtension(getSourceFileName()) + ".xml",
                FilterIndex = 1, // Default file extension 
                RestoreDirectory = true,
                OverwritePrompt = true
            };

            // Show save file dialog box 
            bool? result = dlg.ShowDialog();

            // Process save file dialog box results 
            if (result == true)
            {
                string filename = dlg.FileName;
                // FilterIndex is 1-based, and index 2 is STL only in the three-entry filter used
                // when ExportPoints is false.
                bool exportToSTL = !ExportPoints && dlg.FilterIndex == 2;

                // Non-elevation layers stay in the list as null, so index i still lines up with
                // listOfPoints, _completeMeshes and the simplified meshes.
                List<ElevationLayerVariables> elevationLayers = ExportLayers.Select(lv => lv as ElevationLayerVariables).ToList();

                // Cannot come up empty here, because the change callback already threw when no
                // elevation layer was present.
                ElevationLayerVariables firstElevationLayer = elevationLayers.First((el) => el != null);
                ProjectionInfo piUtm = LayerVariables.GetUTMProjectionInfo(firstElevationLayer.GridLayer.UtmZone, firstElevationLayer.GridLayer.UtmNS);
                ProjectionInfo piTo = piUtm;

                // The UTM projection of the first layer stays the target unless the user chose
                // geographic lat/lon or a named projection.
                switch (CoordinateParameters.CoordinateSystemType)
                {
                    case ScopedCoordinateSystemTypes.LatLon:
                        {
                            piTo = ProjectionInfo.FromEpsgCode(4326);
                            break;
                        }
                    case ScopedCoordinateSystemTypes.NamedSystem:
                        {
                            piTo = CoordinateParameters.SelectedProjection.Projection;
                            break;
                        }
                }

                // In point mode, points come from GridPointsToPoints3D in UTM mode, and the
                // header's coordinate system is built from the first layer's UTM zone.
                if (ExportPoints)
                {
                    try
                    {
                        List<IEnumerable<Point3D>> listOfPoints = elevationLayers.Select((lv) => lv?.GridPointsToPoints3D(CsvExportMode.Utm, null)).ToList();

                        // Proceeds only if at least one layer produced at least one point; null
                        // point sets count as empty.
                        if (listOfPoints.Any((points) => (points?.Any()).GetValueOrDefault()))
                        {
                            using (BusyStatus.Start("Exporting", false, TimeSpan.FromSeconds(.5)))
                            {
                                XmlWriterSettings xmlSettings = new XmlWriterSettings
                                {
                                    Indent = true,
                                    IndentChars = "\t",
                                    NewLineOnAttributes = false,
                                };

                                // Read on the UI thread, because SourceFile is a dependency
                                // property and cannot be read from inside Task.Run.
                                string sourcePath = getSourceFileName();
                                await Task.Run(() =>
                                {
                                    using (XmlWriter writer = XmlWriter.Create(filename, xmlSettings))
                                    {
                                        SerializableGridLayer seed = elevationLayers.FirstOrDefault((el) => el != null).GridLayer;

                                        writeLandXmlBeginning(sourcePath, writer, seed?.UtmZone, seed?.UtmNS);

                                        writer.WriteStartElement("CgPoints");

                                        int lastPercent = 0;
                                        int percent = 0;
                                        int pointCounter = 0;

                                        for (int i = 0; i < elevationLayers.Count; i++)
                                        {
                                            SerializableGridLayer grid = elevationLayers[i]?.GridLayer;
                                            IEnumerable<Point3D> points = listOfPoints[i];

                                            if (grid != null && points != null)
                                            {
                                                int max = grid.Stats.Count;

                                                foreach (Point3D point in points)
                                                {
                                                    // Scales progress to 0..80 against the current
                                                    // layer's cell count; for example, point 500 of a
                                                    // 1000-cell grid gives 40.
                                                    percent = (int)(pointCounter * 80.0 / max);

                                                    if (percent != lastPercent)
                                                    {
                                                        progressUpdater(null, new ProgressChangedEventArgs(percent, null));
                                                        lastPercent = percent;
                                                    }

                                                    writer.WriteStartElement("CgPoint");
                                                    // Point names come from a running 1-based counter
                                                    // shared by all layers, so they stay unique across
                                                    // the file.
                                                    writer.WriteAttributeString("name", (pointCounter + 1).ToString(CultureInfo.InvariantCulture));
                                                    // Coordinates are written northing first, then
                                                    // easting, then elevation (Y X Z), each to four
                                                    // decimals.
                                                    writer.WriteString(point.Y.ToString("F4", CultureInfo.InvariantCulture));
                                                    writer.WriteString(" ");
                                                    writer.WriteString(point.X.ToString("F4", CultureInfo.InvariantCulture));
                                                    writer.WriteString(" ");
                                                    writer.WriteString(point.Z.ToString("F4", CultureInfo.InvariantCulture));
                                                    writer.WriteEndElement();

                                                    pointCounter++;
                                                }

                                                // Reported once after each layer that has points,
                                                // which moves the bar to 90 and changes the busy
                                                // text.
                                                progressUpdater(null, new ProgressChangedEventArgs(90, "Saving to disk"));
                                            }
                                        }

                                        writer.WriteEndElement();// CgPoints

                                        writer.WriteEndElement();// LandXML

                                        writer.WriteEndDocument();
                                        writer.Flush();
                                        writer.Close();
                                    }
                                });

                                MessageBox.Show(this, $"{filename} created.", "Export to LandXML Succeeded", MessageBoxButton.OK, MessageBoxImage.Information);
                            }
                        }
                        else
                        {
                            MessageBox.Show(this, "Export to LandXML has failed: No valid points could be found.", "Export to LandXML", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                    }
                    catch (Exception error)
                    {
                        Telemetry.TrackException(error);
                        MessageBox.Show(this, $"Export to LandXML has failed: {error.Message}", "Export to LandXML", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                else
                {
                    // Stops a queued preview simplification before the cached list is read, so it
                    // cannot replace SimplifiedMeshes midway through this export.
                    SimplifyThrottle.Cancel(); //cancel pending simplification, and enable immediately save simplification
                    List<DMesh3> meshes = SimplifiedMeshes;

                    using (BusyStatus.Start("Exporting...", false, TimeSpan.FromSeconds(.5)))
                    {
                        // No usable cached result exists, so simplification runs now with
                        // inBackground false. That path reports progress and skips the slow error
                        // measurement.
                        if (meshes == null || !meshes.Any((m) => m != null))
                        {
                            ProgressChangedEventHandler updater = BusyStatus.ProgressChangedEventHandler;
                            CancellationToken canceler = BusyStatus.CancellationToken;
                            List<SerializableGridLayer> originals = elevationLayers.Select((elv) => elv?.GridLayer).ToList();
                            // Dependency properties and BusyStatus members are captured here on
                            // the UI thread for use inside Task.Run.
                            double quality = TriangulationQuality;

                            (meshes, _) = await Task.Run(() => SimplifyTheMeshes(_completeMeshes, originals, quality, _meshOffset, false, updater, canceler));
                        }

                        if (exportToSTL)
                        {
                            // The default file name ends in .xml, so the extension is forced to
                            // .stl when the STL filter is chosen.
                            filename = Path.ChangeExtension(filename, ".stl");
                            StandardMeshWriter writer = new StandardMeshWriter();
                            // Null meshes are dropped. STL vertices are written as stored, that
                            // is, relative to _meshOffset and without reprojection.
                            List<WriteMesh> writeMeshes = meshes.Where((m) => m != null).Select((m) => new WriteMesh(m)).ToList();
                            try
                            {
                                writer.Write(filename, writeMeshes, WriteOptions.Defaults);
                                MessageBox.Show(this, $"{filename} created.", "Export to STL Succeeded", MessageBoxButton.OK, MessageBoxImage.Information);
                            }
                            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
                            {
                                Telemetry.TrackException(error, true);
                                MessageBox.Show(this, $"Could not create \"{filename}\".", "Export to STL", MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                        }
                        else
                        {
                            try
                            {
                                string sourcePath = getSourceFileName();
                                await Task.Run(() => WriteSurfacesToXmlFile(elevationLayers, meshes, filename, sourcePath, piUtm, piTo));
                                MessageBox.Show(this, $"Successfully created \"{filename}\".", "Export to LandXML Succeeded", MessageBoxButton.OK, MessageBoxImage.Information);
                            }
                            catch (XmlException error)
                            {
                                Telemetry.TrackException(error, true);
                                // An XmlException can leave a half-written document behind, so the
                                // file is deleted before the error is reported.
                                File.Delete(filename);
                                MessageBox.Show(this, $"Could not create \"{filename}\".", "Export to LandXML", MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
                            {
                                Telemetry.TrackException(error, true);
                                MessageBox.Show(this, $"Could not create \"{filename}\".", "Export to LandXML", MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                        }
                    }
                }
            }

            // Runs after success, failure and a cancelled dialog alike.
            Close();
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        #endregion

        #region Write out Surfaces

        /// <summary>
        /// Returns SourceFile, or "unsaved" when it is null, empty or whitespace.
        /// </summary>
        string getSourceFileName()
        {
            if (!string.IsNullOrWhiteSpace(SourceFile)) { return SourceFile; }
            return "unsaved";
        }

        /// <summary>
        /// Called from a worker thread. It opens the file with tab indentation and hands the writer
        /// to WriteSurfacesTo, which also closes it.
        /// </summary>
        public void WriteSurfacesToXmlFile(List<ElevationLayerVariables> elevationLayers, List<DMesh3> meshes, string fileName, string sourcePath, ProjectionInfo piFrom, ProjectionInfo piTo)
        {
            XmlWriterSettings xmlSettings = new XmlWriterSettings
            {
                Indent = true,
                IndentChars = "\t",
                NewLineOnAttributes = false,
            };

            using (XmlWriter writer = XmlWriter.Create(fileName, xmlSettings))
            {
                WriteSurfacesTo(writer, elevationLayers, meshes, _meshOffset, sourcePath, piFrom, piTo, progressUpdater);
            }
        }

        /// <summary>
        /// Dispatcher.Invoke blocks the calling worker until the UI thread has applied the update.
        /// The busy text changes only when UserState is a string.
        /// </summary>
        void progressUpdater(object sender, ProgressChangedEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                BusyStatus.BusyIndicatorProgressValue = e.ProgressPercentage;
                if (e.UserState is string message)
                {
                    BusyStatus.BusyIndicatorText = message;
                }
            });
        }

        /// <summary>
        /// Expects elevationLayers and meshes to be index-aligned; layers whose mesh is null are
        /// skipped. Each vertex is shifted back by the offset to absolute UTM, then reprojected
        /// from piFrom to piTo, and its Z is scaled by the unit ratio. The LandXML root opened by
        /// writeLandXmlBeginning is closed here, along with the writer.
        /// </summary>
        public static void WriteSurfacesTo(XmlWriter writer, List<ElevationLayerVariables> elevationLayers, List<DMesh3> meshes, Point offset, string sourcePath, ProjectionInfo piFrom, ProjectionInfo piTo, ProgressChangedEventHandler progressChanged = null)
        {
            writeLandXmlBeginning(sourcePath, writer, piTo);

            //surfaces node
            writer.WriteStartElement("Surfaces");

            // Names already given to surfaces in this document. If "Ground" is taken, later
            // requests yield "Ground 2", then "Ground 3", and so on.
            List<string> surfaceNames = new List<string>();
            string getUniqueName(string startWith)
            {
                string uniqueName = startWith;

                for (int i = 2; i < 1000; i++)
                {
                    if (!surfaceNames.Contains(uniqueName))
                    {
                        surfaceNames.Add(uniqueName);
                        return uniqueName;
                    }

                    uniqueName = string.Format("{0} {1}", startWith, i);
                }

                return uniqueName;
            }

            for (int i = 0; i < elevationLayers.Count; i++)
            {
                ElevationLayerVariables variable = elevationLayers[i];
                DMesh3 mesh = meshes[i];

                if (mesh != null)
                {
                    writer.WriteStartElement("Surface");
                    writer.WriteAttributeString("name", getUniqueName(variable.DisplayName));

                    // Only original and design surfaces get a state attribute; other surface types
                    // have none.
                    switch (variable.SurfaceType)
                    {
                        case SurfaceType.OriginalSurface:
                            writer.WriteAttributeString("state", "existing");
                            break;
                        case SurfaceType.DesignSurface:
                            writer.WriteAttributeString("state", "proposed");
                            break;
                        default:
                            break;
                    }

                    writer.WriteStartElement("Definition");
                    writer.WriteAttributeString("surfType", "TIN");
                    // Elevations are converted by the ratio of unit sizes. For a target in US
                    // survey feet (0.3048006 m), 10 m becomes about 32.80833.
                    writer.WriteAttributeString("elevMin", ((variable.GridLayer.Stats.Minimum) * (piFrom.Unit.Meters / piTo.Unit.Meters)).ToString("F5", CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("elevMax", ((variable.GridLayer.Stats.Maximum) * (piFrom.Unit.Meters / piTo.Unit.Meters)).ToString("F5", CultureInfo.InvariantCulture));

                    int lastPercent = 0, percent = 0;

                    //pnts node
                    writer.WriteStartElement("Pnts");
                    int vertexCount = 0, vertices = mesh.VertexCount;
                    g3.Vector3d v;
                    XYZPoint pt = new XYZPoint();


                    // Vertex ids are written as vi + 1 and faces as tri.a + 1, so references stay
                    // consistent even where a simplified mesh has gaps in its vertex indices.
                    foreach (int vi in mesh.VertexIndices())
                    {
                        vertexCount++;

                        v = mesh.GetVertex(vi);
                        // Stored vertices are relative to the shared origin, so the offset is
                        // added back before reprojection.
                        pt = DotSpatialReprojectHelpers.Reproject(new XYZPoint(offset.X + v.x, offset.Y + v.y, v.z), piFrom, piTo);
                        // Reprojection handles the horizontal coordinates; Z is scaled separately
                        // by the same unit ratio used for elevMin and elevMax.
                        pt.Z *= piFrom.Unit.Meters / piTo.Unit.Meters;

                        writer.WriteStartElement("P");
                        writer.WriteAttributeString("id", (vi + 1).ToString(CultureInfo.InvariantCulture));
                        writer.WriteString(pt.Y.ToString("F4", CultureInfo.InvariantCulture));
                        writer.WriteString(" ");
                        writer.WriteString(pt.X.ToString("F4", CultureInfo.InvariantCulture));
                        writer.WriteString(" ");
                        writer.WriteString(pt.Z.ToString("F4", CultureInfo.InvariantCulture));
                        writer.WriteEndElement();

                        // Vertices take progress from 0 to 30 and faces from 30 to 90; for
                        // example, vertex 500 of 1000 gives 15.
                        percent = (int)(vertexCount * 30.0 / vertices);
                        if (percent != lastPercent)
                        {
                            progressChanged?.Invoke(null, new ProgressChangedEventArgs(percent, null));
                            lastPercent = percent;
                        }
                    }

                    writer.WriteEndElement();//Pnts

                    //Faces node
                    writer.WriteStartElement("Faces");
                    int triangleCount = 0, triangles = mesh.TriangleCount;
                    foreach (Index3i tri in mesh.Triangles())
                    {
                        writer.WriteStartElement("F");
                        writer.WriteString((tri.a + 1).ToString(CultureInfo.InvariantCulture));
                        writer.WriteString(" ");
                        writer.WriteString((tri.b + 1).ToString(CultureInfo.InvariantCulture));
                        writer.WriteString(" ");
                        writer.WriteString((tri.c + 1).ToString(CultureInfo.InvariantCulture));
                        writer.WriteEndElement();

                        // triangleCount is incremented after use, so the first face reports
                        // exactly 30.
                        percent = 30 + (int)(triangleCount * 60.0 / triangles);
                        if (percent != lastPercent)
                        {
                            progressChanged?.Invoke(null, new ProgressChangedEventArgs(percent, null));
                            lastPercent = percent;
                        }
                        triangleCount++;
                    }
                    writer.WriteEndElement();//Faces

                    writer.WriteEndElement();//Definition
                    writer.WriteEndElement();//Surface
                }
            }

            // Reported once after all surfaces, before the closing elements are flushed to disk.
            progressChanged?.Invoke(null, new ProgressChangedEventArgs(90, "Saving to disk"));

            writer.WriteEndElement();//Surfaces
            writer.WriteEndElement();//LandXML

            writer.Flush();
            writer.Close();
        }

        #endregion

        #region Triangulate

        /// <summary>
        /// Stores the full meshes and their shared origin for the preview and export paths; entries
        /// that are not elevation layers become null meshes.
        /// </summary>
        public void PopulateMeshesFrom(List<LayerVariables> exports)
        {
            (_completeMeshes, _meshOffset) = ToMeshes(exports.Select((lv) => (lv as ElevationLayerVariables)?.GridLayer).ToList());
        }

        /// <summary>
        /// Generate one <see cref="DMesh3"/> for every <see cref="ElevationLayerVariables"/> in <paramref name="gridLayers"/>.
        /// </summary>
        public static (List<DMesh3>, Point) ToMeshes(List<SerializableGridLayer> gridLayers)
        {
            // Each non-null grid cell becomes a vertex, and triangles link it to the row above and
            // to its left neighbour. Null layers yield null meshes so that indices stay aligned.
            // The returned point is the UTM position of the first valid cell of the first non-null
            // layer, and every layer's vertices are relative to it.
            List<DMesh3> meshes = new List<DMesh3>();

            bool firstLayer = true;
            Point firstPoint = new Point();

            foreach (SerializableGridLayer serializableGridLayer in gridLayers)
            {
                //skip missing layers
                if (serializableGridLayer == null)
                {
                    meshes.Add(null);
                    continue;
                }

                double[,] grid = serializableGridLayer.Grid;
                Rect envelope = serializableGridLayer.Envelope;
                double nullValue = serializableGridLayer.NullValue;
                double pixelSize = serializableGridLayer.PixelSize;

                int rows = grid.GetLength(0);
                int columns = grid.GetLength(1);
                DMesh3 mesh = new DMesh3(MeshComponents.None);

                // vertex indices of the current row and of the prior row
                int[] prevRow = new int[columns + 1];
                // Both arrays have columns + 1 slots, so prevRow[col + 1] on the last column reads
                // a permanent InvalidID sentinel instead of running past the end.
                int[] currRow = new int[columns + 1];
                // default is "no triangle"
                for (int col = 0; col <= columns; ++col)
                    prevRow[col] = DMesh3.InvalidID;
                // Slot [columns] is never written in the loop, so after every swap both arrays
                // still end in InvalidID.
                currRow[columns] = DMesh3.InvalidID;

                for (int row = 0; row < rows; ++row)
                {
                    for (int col = 0; col < columns; ++col)
                    {
                        double val = grid[row, col];

                        if (val != nullValue)
                        {
                            //XY coordinates are relative to the first valid point
                            Point pt = RasterMorphs.GridPoint2UTM(pixelSize, pixelSize, envelope, row, col);
                            // firstLayer flips only once across all layers, so later layers share
                            // the first layer's origin rather than their own.
                            if (firstLayer)
                            {
                                firstPoint = pt;
                                firstLayer = false;
                            }
                            pt.X -= firstPoint.X;
                            pt.Y -= firstPoint.Y;
                            int curIdx = mesh.AppendVertex(new NewVertexInfo(new Vector3d(pt.X, pt.Y, val)));
                            currRow[col] = curIdx;

                            // With the current cell at (r,c), a is (r-1,c), d is (r-1,c+1) and the
                            // left cell is (r,c-1). Up to two triangles close the quad above and
                            // to the left of the cell.
                            int aIdx = prevRow[col]; // prior row, same column
                            int dIdx = prevRow[col + 1]; // prior row, next column

                            if (aIdx >= 0 && dIdx >= 0)
                            {
                                mesh.AppendTriangle(aIdx, dIdx, curIdx);
                            }
                            if (col > 0 && currRow[col - 1] >= 0)
                            {
                                mesh.AppendTriangle(aIdx, curIdx, currRow[col - 1]);
                            }
                        }
                        else
                        {
                            // Every column of currRow is rewritten on every row, either with a
                            // vertex id or with InvalidID, so values left from two rows earlier
                            // never leak through the swap.
                            currRow[col] = DMesh3.InvalidID;
                        }
                    }

                    // cycle current->prior rows.
                    int[] tmp = prevRow;
                    // Swapping instead of reallocating reuses both buffers; the old prior row
                    // becomes scratch space for the next row.
                    prevRow = currRow;
                    currRow = tmp;
                }

                meshes.Add(mesh);
            }

            return (meshes, firstPoint);
        }

        /// <summary>
        /// Reads the dependency properties on the UI thread, simplifies in the background with
        /// error measurement on, and assigns the results after the await back on the UI thread. The
        /// throttle's cancellation token reaches UpdateErrors, where a cancelled run throws before
        /// any result is stored.
        /// </summary>
        async Task previewQuality_Elapsed(CancellationToken canceller = default)
        {
            double quality = TriangulationQuality;
            List<SerializableGridLayer> originals = ExportLayers.Select((lv) => (lv as ElevationLayerVariables)?.GridLayer).ToList();
            ProgressChangedEventHandler updater = BusyStatus.ProgressChangedEventHandler;

            (var simplifiedMeshes, double errorDirtPerArea) = await Task.Run(() => SimplifyTheMeshes(_completeMeshes, originals, quality, _meshOffset, true, updater, canceller));

            SimplifiedMeshes = simplifiedMeshes;
            ErrorDirtPerAreaChosenUnits = errorDirtPerArea;
        }

        /// <summary>
        /// Returns simplified meshes index-aligned with the input, with null kept for null entries.
        /// The number returned is error volume per covered area. It is non-zero only when the call
        /// runs in the background, the quality is below 100 and some volume was measured.
        /// </summary>
        internal static (List<DMesh3>, double) SimplifyTheMeshes(List<DMesh3> meshesToSimplify, List<SerializableGridLayer> originals, double quality, Point offset, bool inBackground, ProgressChangedEventHandler progressUpdater = null, CancellationToken canceller = default)
        {
            List<DMesh3> simplifiedMeshes = new List<DMesh3>();
            double totalError = 0;
            double totalVolume = 0;

            if (!inBackground)
            {
                progressUpdater?.Invoke(null, new ProgressChangedEventArgs(0, "Adjusting quality..."));
            }

            for (int i = 0; i < meshesToSimplify.Count; i++)
            {
                if (meshesToSimplify[i] == null)
                {
                    simplifiedMeshes.Add(null);
                    continue;
                }

                // Progress from each mesh simplification is suppressed in the background, so the
                // preview does not drive the busy indicator.
                ProgressChangedEventHandler progressUpdaterCopy = !inBackground ? progressUpdater : null;
                DMesh3 smf = MeshHelpers.SimplifyMeshByTrianglePercentage(meshesToSimplify[i], quality, progressUpdaterCopy, canceller);

                // originalMeshes MUST be provided if smf (a simplified mesh) exists AND this operation is occurring in the background AND the quality < 100
                if (smf != null && inBackground && quality < 100)
                {
                    //since this is run in the background, it's OK to cancel with long ray intersection tests
                    SerializableGridLayer original = originals[i];
                    (double error, double volume) = UpdateErrors(smf, offset, original, canceller);

                    totalError += error;
                    totalVolume += volume;
                }

                simplifiedMeshes.Add(smf);
            }

            double errorAndStockpilePerArea = 0;

            if (inBackground && totalVolume > 0)
            {
                // For example, 50 m³ of total error over 10000 m² of cells gives 0.005 m of mean
                // deviation before conversion to the chosen units.
                errorAndStockpilePerArea = Units.CubicMeters2ChosenVolumeUnits(totalError) / Units.SquareMeters2ChosenAreaUnits(totalVolume);
            }

            return (simplifiedMeshes, errorAndStockpilePerArea);
        }

        /// <summary>
        /// Drops a vertical ray from above the highest grid elevation at each valid cell, with XY
        /// taken relative to the offset. It adds the absolute height difference between the surface
        /// hit and the cell value. It returns the error sum times the cell area, and the cell count
        /// times the cell area; for example, with 2 m cells a 0.1 m miss adds 0.4 m³.
        /// </summary>
        public static (double error, double volume) UpdateErrors(DMesh3 mesh, Point offset, SerializableGridLayer gridLayer, CancellationToken canceller = default)
        {
            canceller.ThrowIfCancellationRequested();

            // The AABB tree is built once per mesh, so each per-cell ray query avoids testing
            // every triangle.
            DMeshAABBTree3 tree = new DMeshAABBTree3(mesh, false);
            tree.Build(DMeshAABBTree3.BuildStrategy.TopDownMidpoint);

            double errorSum = 0;

            double[,] grid = gridLayer.Grid;
            Rect envelope = gridLayer.Envelope;
            double nullValue = gridLayer.NullValue;
            double pixelSize = gridLayer.PixelSize;

            double startingZ = gridLayer.Stats.Maximum;

            int rows = grid.GetLength(0);
            int columns = grid.GetLength(1);

            // Starts one unit above the grid maximum so the downward ray begins above the surface;
            // only the origin's XY changes per cell.
            Ray3d ray = new Ray3d(new Vector3d(0, 0, startingZ + 1), new Vector3d(0, 0, -1), true);

            for (int row = 0; row < rows; ++row)
            {
                for (int col = 0; col < columns; ++col)
                {
                    double val = grid[row, col];
                    // Checked on every cell, so a new quality setting can abandon a long
                    // measurement quickly.
                    canceller.ThrowIfCancellationRequested();

                    if (val != nullValue)
                    {
                        Point pt = RasterMorphs.GridPoint2UTM(pixelSize, pixelSize, envelope, row, col);
                        ray.Origin.x = pt.X - offset.X;
                        ray.Origin.y = pt.Y - offset.Y;

                        int tid = tree.FindNearestHitTriangle(ray);
                        // Cells whose ray misses the simplified mesh add nothing to the error sum,
                        // but they still count toward the area.
                        if (tid != DMesh3.InvalidID)
                        {
                            IntrRay3Triangle3 hit = MeshQueries.TriangleIntersection(mesh, tid, ray);
                            double err = ray.PointAt(hit.RayParameter).z - val;
                            errorSum += Math.Abs(err);
                        }
                    }
                }
            }

            canceller.ThrowIfCancellationRequested();

            return (errorSum * pixelSize * pixelSize, gridLayer.Stats.Count * pixelSize * pixelSize);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Builds a WGS84 UTM projection from the zone and hemisphere; a null zone passes a null
        /// projection on.
        /// </summary>
        static void writeLandXmlBeginning(string sourceFilename, XmlWriter writer, int? utmZone, string utmNS)
        {
            ProjectionInfo piTo = null;

            if (utmZone != null)
            {
                //Need to have a projection in order to meaningfully export to LandXml...
                //So, UTM zone, which is a loose approximation of what the local projection really is will work as the reference for now...
                piTo = ProjectionInfo.FromEpsgCode(ProjectionHelpers.GetWgs84UtmEpgsNumberFromZoneAndHemisphere(utmZone.Value, utmNS));
            }

            writeLandXmlBeginning(sourceFilename, writer, piTo);
        }

        /// <summary>
        /// Opens the LandXML 1.2 root and writes the Application, optional CoordinateSystem, Units
        /// and Project elements. It leaves the root open, so the caller must write the closing
        /// element. Date and time are in UTC.
        /// </summary>
        static void writeLandXmlBeginning(string sourceFilename, XmlWriter writer, ProjectionInfo piTo)
        {

            writer.WriteStartElement("LandXML", "http://www.landxml.org/schema/LandXML-1.2");
            writer.WriteAttributeString("xmlns", "xsi", "http://www.w3.org/2000/xmlns/", "http://www.w3.org/2001/XMLSchema-instance");
            writer.WriteAttributeString("xsi", "schemaLocation", "http://www.w3.org/2001/XMLSchema-instance", "http://www.landxml.org/schema/LandXML-1.2 http://www.landxml.org/schema/LandXML-1.2/LandXML-1.2.xsd");
            writer.WriteAttributeString("date", DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            writer.WriteAttributeString("time", DateTime.UtcNow.ToString("HH:mm:ss", CultureInfo.InvariantCulture));
            writer.WriteAttributeString("language", "English");
            writer.WriteAttributeString("readOnly", "false");
            writer.WriteAttributeString("version", "1.2");

            writer.WriteStartElement("Application");
            writer.WriteAttributeString("name", Telemetry.ApplicationName.Description());
            writer.WriteAttributeString("desc", "Professional terrain design software built for professional farmers");
            writer.WriteAttributeString("version", Telemetry.SoftwareVersion);
            writer.WriteAttributeString("manufacturer", "SOLRORA");
            writer.WriteAttributeString("manufacturerURL", "https://solrora.example/");
            writer.WriteAttributeString("timeStamp", Telemetry.BuildTime.ToString("yyyy-MM-dd"));
            writer.WriteEndElement();

            if (piTo != null)
            {
                writer.WriteStartElement("CoordinateSystem");
                writer.WriteAttributeString("Name", piTo.Name.ToString(CultureInfo.InvariantCulture));

                // An EpsgCode of 0 is treated as having no code, and the attribute is omitted.
                if (piTo.EpsgCode != 0)
                {
                    writer.WriteAttributeString("epsgCode", piTo.EpsgCode.ToString(CultureInfo.InvariantCulture));
                }

                writer.WriteEndElement();
            }

            writer.WriteStartElement("Units");

            // Only a unit of exactly one meter is written as Metric; any other unit is written as
            // Imperial.
            if (piTo.Unit.Meters == 1)
            {
                writer.WriteStartElement("Metric");
                writer.WriteAttributeString("areaUnit", "squareMeter");
                writer.WriteAttributeString("linearUnit", "meter");
                writer.WriteAttributeString("volumeUnit", "cubicMeter");
                writer.WriteAttributeString("temperatureUnit", "celsius");
                writer.WriteAttributeString("pressureUnit", "HPA");
                writer.WriteEndElement();
            }
            else
            {
                writer.WriteStartElement("Imperial");
                // The unit name "foot_us" is mapped, ignoring case, to USSurveyFoot; any other
                // unit name is written unchanged.
                writer.WriteAttributeString("linearUnit", piTo.Unit.Name.ToLowerInvariant() == "foot_us" ? "USSurveyFoot" : piTo.Unit.Name);
                writer.WriteEndElement();
            }

            writer.WriteEndElement();

            writer.WriteStartElement("Project");
            // The source file name, or "unsaved", identifies the project in the exported file.
            writer.WriteAttributeString("name", sourceFilename);
            writer.WriteAttributeString("desc", "Source file");
            writer.WriteEndElement();
        }

        #endregion
    }
}
