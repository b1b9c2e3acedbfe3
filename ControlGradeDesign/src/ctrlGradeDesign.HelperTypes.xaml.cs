/*
 * Supplies the helper types behind a WPF map and design user control. Overlay-editing helpers
 * switch the active tool state and uncheck toggle buttons when an edit ends, point factories give
 * 2D points a fixed height, and a point-load task reads CSV points with progress reporting. Three
 * BackgroundWorker jobs process LAS/LAZ lidar files: one reads each file's extent and GeoKeys and
 * resolves a projection, one reads per-return point counts from headers, and one builds a
 * histogram of point classifications. Each job reports progress to the owner's
 * BusyIndicationStatus, and its ProgressChanged handler turns a cancel request on that indicator
 * into CancelAsync. CachedLambdas holds static delegate fields and small selector and filter
 * methods for layers, points and lidar classes.
 */
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using ControlLayerManagement;
using ControlLayerManagement.Models;
using ControlLayerManagement.HelperCode;
using ControlOverlays;
using GlobalLib;
using MapLib;
using DotSpatial.Projections;
using ControlGradeDesign.HelperCode;
using GeoImageLib;
using ControlOverlays.Models;

using ControlTordaraLayerBrowser;
using ControlLoadTciProject.HelperCode;

using ControlFlowPath;
using ControlWheelTrackDesigner;
using ControlDesignSurfaceStats;
using ControlLandscapeChange;
using ControlTransformSurface;
using ControlWarpSurface;
using ControlMultiSlice;
using ControlAccumulatedFlow;
using ControlWettingFront;
using ControlRegionBlending;
using ControlExpandLayers;
using ControlWatersheds;
using ControlWetnessIndex;
using ControlAspect;
using ControlSlope;
using ControlDirectionalSlope;
using ControlDirectionalDepressions;
using ControlDepressions;
using ControlDepressionsFill;
using ControlDepressionsBreach;
using ControlBustGilgais;
using ControlPlaneOfBestFit;

using ControlPolylineToPolygon;
using ControlPolylineToMarkers;
using ControlPolylineOffset;
using ControlRegionSelection;
using DotSpatial.Data;
using ElevationCsvLib;

using JdEicHelpers;
using Mapper;
using Microsoft.Win32;
using OxyPlot.Axes;
using OxyPlot.Series;

using System;
using System.IO;
using System.Collections.Generic;

using Path = System.IO.Path;

using System.Windows;
using System.Windows.Shapes;
using System.Windows.Input;
using System.Windows.Media.Media3D;

using Xceed.Wpf.Toolkit;

using AgGateway.ADAPT.ApplicationDataModel.Common;
using AgGateway.ADAPT.ApplicationDataModel.LoggedData;
using AgGateway.ADAPT.ApplicationDataModel.Logistics;

using OxyPlot;
using CommonWindows;
using System.Linq.Expressions;
using System.Reflection;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Shapes;
using TrimbleDotGpsLib;
using LASzip.Net;

namespace ControlGradeDesign
{
    /// <summary>
    /// Interaction logic for ctrlGradeDesign.xaml
    /// </summary>
    public partial class ctrlGradeDesign : CommonWindows.HelperCode.NotifyableUserControl
    {
        /// <summary>
        /// Builds a callback for OverlayEditor that unchecks the given toggle button once an edit
        /// completes. The lambda captures the button, so each call gets its own handler, and the
        /// argument passed to the handler is ignored.
        /// </summary>
        internal static ControlOverlays.OverlayEditor.EditCompletedHandler UncheckOnEditCompleted(System.Windows.Controls.Primitives.ToggleButton button)
        {
            return new ControlOverlays.OverlayEditor.EditCompletedHandler((o) =>
            {
                button.IsChecked = false;
            });
        }

        /// <summary>
        /// Switches the caller's tool state to overlay editing. Because state is passed by ref, the
        /// caller's own cx copy is changed. Unless the caller says otherwise, setZIndex is true and
        /// the mode is Edit. The tool button passed in becomes _activeToolButton.
        /// </summary>
        private void ActivateOverlayEditor(System.Windows.Controls.Primitives.ToggleButton toolButton, ControlOverlays.OverlayEditor newEditor,
                [Optional] [DefaultParameterValue(true)] bool setZIndex,
                [Optional] [DefaultParameterValue(ControlOverlays.OverlayEditMode.Edit)] ControlOverlays.OverlayEditMode newMode,
                ref cx state)
        {
            // Clears the geometry editor first, so only the overlay editor stays active in this
            // state.
            state.editor = null;
            state.overlayEditor = newEditor;
            state.overlayEditMode = newMode;
            // With setZIndex false, the editor keeps whatever ZIndex it already had.
            if (setZIndex)
            {
                state.overlayEditor.ZIndex = 1000100; // make sure annotations are on top of everything else, even selected structures, in order to allow mouse selection of annotations.
            }
            // Records which toggle button owns the active tool, so later code can find the button
            // that started it.
            _activeToolButton = toolButton;
        }

        /// <summary>
        /// The tool state that ActivateOverlayEditor sets: geometry editor, overlay editor and its
        /// edit mode.
        /// </summary>
        private struct cx
        {
            /// <summary>
            /// Set to null by ActivateOverlayEditor whenever an overlay editor takes over.
            /// </summary>
            public GeometryEditor2 editor;
            /// <summary>
            /// Receives newEditor, and its ZIndex may be raised on activation.
            /// </summary>
            public ControlOverlays.OverlayEditor overlayEditor;
            public ControlOverlays.OverlayEditMode overlayEditMode;
        }

        /// <summary>
        /// The paths AddIfMissing found missing.
        /// </summary>
        private struct ce
        {
            /// <summary>
            /// Starts out null in a default ce, so the caller must assign a list before the first
            /// AddIfMissing call, or Add throws NullReferenceException.
            /// </summary>
            public List<string> missing;
        }

        /// <summary>
        /// These three handlers ignore their argument and only reset toggle buttons, matching the
        /// callback shape used for edit completion.
        /// </summary>
        private void UncheckOverlayEdit(object s)
        {
            buttonOverlayEdit.IsChecked = false;
        }
        private void UncheckWheelTracksNew(object s)
        {
            buttonWheelTracksNew.IsChecked = false;
        }
        /// <summary>
        /// Unchecks both the dam and edit buttons, since either may have been left checked when
        /// this edit completes.
        /// </summary>
        private void UncheckOverlayDamAndEdit(object s)
        {
            buttonOverlayDam.IsChecked = false;
            buttonOverlayEdit.IsChecked = false;
        }
        /// <summary>
        /// Adds path to state.missing when no file exists there. Duplicates are not filtered, so a
        /// path passed twice is listed twice.
        /// </summary>
        private static void AddIfMissing(string path, ref ce state)
        {
            // File.Exists returns false for null, empty or malformed paths and for files the
            // process cannot access, so all of those count as missing.
            if (!File.Exists(path))
            {
                state.missing.Add(path);
            }
        }
        /// <summary>
        /// Turns a 2D WPF point into an XYZPoint at a fixed height. For example, with height 12.5
        /// the point (3, 4) becomes (3, 4, 12.5).
        /// </summary>
        class ElevatedPointFactory
        {
            /// <summary>
            /// A plain field that defaults to 0.0 if never set, which gives every point zero
            /// elevation.
            /// </summary>
            public double height;
            internal XYZPoint ToXYZPoint(System.Windows.Point p)
            {
                return new XYZPoint(p.X, p.Y, height);
            }
        }
        /// <summary>
        /// Works the same way as ElevatedPointFactory: X and Y come from the point and Z comes from
        /// the height field.
        /// </summary>
        class LevelPointFactory
        {
            public double height;
            internal XYZPoint ToXYZPoint(System.Windows.Point p)
            {
                return new XYZPoint(p.X, p.Y, height);
            }
        }
        /// <summary>
        /// Holds the settings shared by the PointLoadTask instances that use it: the thinning flag,
        /// the owning control, and a progress-handler factory that is built lazily.
        /// </summary>
        class PointLoadContext
        {
            /// <summary>
            /// Passed straight through to CsvHelpers.LoadPoints as performGridBasedThinning.
            /// </summary>
            public bool performGridBasedThinning;
            public ctrlGradeDesign owner;
            /// <summary>
            /// Starts null. The first LoadPoints call stores a delegate here, and later tasks
            /// sharing this context reuse that delegate.
            /// </summary>
            public Func<System.ComponentModel.ProgressChangedEventHandler> progressHandlerFactory;

            /// <summary>
            /// Returns the owner's BusyIndicationStatus progress handler. LoadPoints calls it
            /// through the dispatcher so it is read on the UI thread.
            /// </summary>
            internal System.ComponentModel.ProgressChangedEventHandler GetProgressHandler()
            {
                return owner.BusyIndicationStatus.ProgressChangedEventHandler;
            }
        }
        /// <summary>
        /// Pairs one file definition with a shared load context, so one LoadPoints call reads one
        /// source.
        /// </summary>
        class PointLoadTask
        {
            public FileOpenDefinitions definition;
            public PointLoadContext context;

            /// <summary>
            /// Returns the PointsStore from CsvHelpers.LoadPoints. Before the call it fills
            /// context.progressHandlerFactory if it is still null, so only the first task on a
            /// context creates the delegate.
            /// </summary>
            internal PointsStore LoadPoints()
            {
                // Dispatcher.Invoke gets the progress handler on the UI thread even when loading
                // runs on a worker. Units are always normalised to metres, and duplicates are
                // always kept.
                return CsvHelpers.LoadPoints(definition, normalizeToMeters: true, removeConsecutiveLocationDuplicates: false,
                performGridBasedThinning: context.performGridBasedThinning, progressChanged: Application.Current.Dispatcher.Invoke(context.progressHandlerFactory ?? (context.progressHandlerFactory = new Func<System.ComponentModel.ProgressChangedEventHandler>(context.GetProgressHandler))));
            }
        }
        /// <summary>
        /// Worker job that reads each LAS file's extent and GeoKeys and builds a
        /// filename-to-LasDetails dictionary. On completion it asks the user for any projection it
        /// could not derive, then passes the dictionary to owner.readPointClassesFromLas. DoWork,
        /// ProgressChanged and RunWorkerCompleted are meant to be attached to the same worker.
        /// </summary>
        class LasExtentJob
        {
            /// <summary>
            /// Must be the worker running DoWork, because ReportProgress and the cancellation
            /// checks go through it.
            /// </summary>
            public BackgroundWorker worker;
            public List<string> filenames;
            public ctrlGradeDesign owner;

            /// <summary>
            /// Runs on the worker thread. Files are handled in list order, and a cancel is only
            /// checked after a file's extent has been read, so the current file always finishes
            /// first. On cancel, no result is set.
            /// </summary>
            internal void DoWork(object s, DoWorkEventArgs args)
            {
                // Keyed by filename. A filename repeated in the list makes Add throw, and the
                // exception reaches RunWorkerCompleted as args.Error.
                Dictionary<string, LasDetails> dict = new Dictionary<string, LasDetails>();

                foreach (var filename in filenames)
                {
                    // Reads the bounds and GeoKeys of one file. ReportProgress is passed as the
                    // callback, so progress inside the read goes through worker.ReportProgress.
                    owner.determineExtentOfLasData(filename, out double xmin, out double ymin, out double zmin, out double xmax, out double ymax, out double zmax, out LasGeoKeys lasGeoKeys,
                        ReportProgress);
                    if (worker.CancellationPending)
                    {
                        args.Cancel = true;
                        return;
                    }
                    // Converts min/max bounds into origin plus size. For example, xmin 100 and
                    // xmax 350 give X 100 and Width 250.
                    Rect extent = new Rect(xmin, ymin, xmax - xmin, ymax - ymin);
                    bool isLatLong = false;
                    // Marks the data as lat/long when both X bounds lie within ±180 and both Y
                    // bounds lie within ±90. An extent of X 150.1 to 150.3 and Y −27.5 to −27.4
                    // passes. An easting of 500000 does not.
                    if ((extent.X >= -180) && (extent.X <= 180) && ((extent.X + extent.Width) >= -180) && ((extent.X + extent.Width) <= 180) && (extent.Y >= -90) && (extent.Y <= 90) && ((extent.Y + extent.Height) >= -90) && ((extent.Y + extent.Height) <= 90))
                    {
                        isLatLong = true;
                    }
                    // Stays null when the file has no GeoKeys or when neither rule below matches.
                    // RunWorkerCompleted then asks the user for a projection.
                    ProjectionInfo projInfo = null;
                    // Decodes each GeoKey into tags and writes it to the console between START and
                    // END markers. Only GTModelTypeGeoKey, ProjectedCSTypeGeoKey and
                    // GeographicTypeGeoKey are then used to choose a projection.
                    if (lasGeoKeys != null)
                    {
                        // https://www.asprs.org/divisions-committees/lidar-division/laser-las-file-format-exchange-activities
                        GeoTiffTags tags = new GeoTiffTags();
                        Console.WriteLine("============ lasGeoKeys START");
                        foreach (var geoKeyEntry in lasGeoKeys.Keys)
                        {
                            var keyName = LasGeoKeys.GetKeyName(geoKeyEntry.wKeyID);
                            // keyName is a string, so Enum.IsDefined checks whether KeyCode has a
                            // member with that name. Keys without a matching name go to telemetry
                            // instead.
                            if (Enum.IsDefined(typeof(KeyCode), keyName))
                            {
                                string val = null;
                                // wTIFFTagLocation says where the value is stored: inline in
                                // wValue_Offset, as an index into GeoDoubleParamsTag, or as a
                                // slice of GeoAsciiParamsTag. Any other location leaves val null
                                // and prints an empty value.
                                switch (geoKeyEntry.wTIFFTagLocation)
                                {
                                    // Location 0 stores the value inline as a ushort. Only these
                                    // entries are copied into tags, so only inline keys can affect
                                    // the projection chosen below.
                                    case 0:
                                        {
                                            ushort code = geoKeyEntry.wValue_Offset;
                                            // Sets the property named after the key on tags, then
                                            // reads it back so the typed value can be cast to its
                                            // code enum for the console text.
                                            tags.SetPropValue(keyName, code);
                                            var o = tags.GetPropValue(keyName);
                                            // The named enum is used only for the console line.
                                            // Citation and parameter keys print an empty value,
                                            // and names not listed here leave val null.
                                            switch (keyName)
                                            {
                                                case "GTModelTypeGeoKey":
                                                    val = ((ModelTypeCodes)o).ToString();
                                                    break;
                                                case "GTRasterTypeGeoKey":
                                                    val = ((RasterTypeCodes)o).ToString();
                                                    break;
                                                case "GeographicTypeGeoKey":
                                                    val = ((GeographicCSTypeCodes)o).ToString();
                                                    break;
                                                case "GeogGeodeticDatumGeoKey":
                                                    val = ((GeodeticDatumCodes)code).ToString();
                                                    break;
                                                case "GeogAngularUnitsGeoKey":
                                                    val = ((AngularUnitsCodes)o).ToString();
                                                    break;
                                                case "GeogEllipsoidGeoKey":
                                                    val = ((EllipsoidCodes)o).ToString();
                                                    break;
                                                case "GeogPrimeMeridianGeoKey":
                                                    val = ((PrimeMeridianCodes)o).ToString();
                                                    break;
                                                case "GeogSemiMajorAxisGeoKey":
                                                    val = ((LinearUnitsCodes)o).ToString();
                                                    break;
                                                case "GeogInvFlatteningGeoKey":
                                                    val = ((LinearUnitsCodes)o).ToString();
                                                    break;
                                                case "ProjectedCSTypeGeoKey":
                                                    val = ((ProjectedCSTypeCodes)o).ToString();
                                                    break;
                                                case "ProjectionGeoKey":
                                                    val = ((ModelTypeCodes)o).ToString();
                                                    break;
                                                case "ProjCoordTransGeoKey":
                                                    val = ((CoordinateTransformationCodes)o).ToString();
                                                    break;
                                                case "ProjLinearUnitsGeoKey":
                                                    val = ((LinearUnitsCodes)o).ToString();
                                                    break;
                                                case "VerticalCSTypeGeoKey":
                                                    val = ((VerticalCSTypeCodes)o).ToString();
                                                    break;
                                                case "VerticalUnitsGeoKey":
                                                    val = ((LinearUnitsCodes)o).ToString();
                                                    break;
                                                case "PCSCitationGeoKey":
                                                case "GeogCitationGeoKey":
                                                case "ProjCenterLongGeoKey":
                                                case "ProjNatOriginLongGeoKey":
                                                case "ProjFalseNorthingGeoKey":
                                                case "ProjCenterEastingGeoKey":
                                                case "ProjScaleAtCenterGeoKey":
                                                case "ProjStdParallel1GeoKey":
                                                case "ProjStdParallel2GeoKey":
                                                case "ProjNatOriginLatGeoKey":
                                                case "ProjFalseEastingGeoKey":
                                                case "ProjAzimuthAngleGeoKey":
                                                case "VerticalCitationGeoKey":
                                                case "ProjCenterLatGeoKey":
                                                case "VerticalDatumGeoKey":
                                                case "GTCitationGeoKey":
                                                case "GeogPrimeMeridianLongGeoKey":
                                                case "ProjFalseOriginLongGeoKey":
                                                case "ProjFalseOriginLatGeoKey":
                                                case "ProjLinearUnitSizeGeoKey":
                                                case "ProjCenterNorthingGeoKey":
                                                case "ProjFalseOriginEastingGeoKey":
                                                case "ProjRectifiedGridAngleGeoKey":
                                                case "ProjFalseOriginNorthingGeoKey":
                                                case "ProjScaleAtNatOriginGeoKey":
                                                case "ProjStraightVertPoleLongGeoKey":
                                                case "VerticalCSTypeCodes VerticalCSTypeGeoKey":
                                                    val = "";
                                                    break;
                                            }
                                        }
                                        break;
                                    // Here wValue_Offset is an index into the double parameters
                                    // rather than the value itself.
                                    case 34736:
                                        val = lasGeoKeys.GeoDoubleParamsTag[geoKeyEntry.wValue_Offset].ToString();
                                        break;
                                    // Takes wCount − 1 characters starting at wValue_Offset. For
                                    // example, offset 10 and count 6 give the 5 characters at
                                    // positions 10 to 14.
                                    case 34737:
                                        val = lasGeoKeys.GeoAsciiParamsTag.Substring(geoKeyEntry.wValue_Offset, geoKeyEntry.wCount - 1);
                                        break;
                                }
                                // val can be null or empty here. String concatenation treats null
                                // as empty, so the line still prints.
                                Console.WriteLine(keyName + ": " + val);
                            }
                            else
                            {
                                // Keys that KeyCode does not name are not decoded. They are logged
                                // with the entry's text and skipped.
                                CommonLib.Telemetry.Warn("Undefined GeoKey",
                                                "GeoKey", geoKeyEntry.ToString());
                            }
                        }
                        // A projected model with a positive code that is not UserDefined is used
                        // directly as an EPSG code. Geographic data is used only when its code is
                        // WGS 84.
                        if ((tags.GTModelTypeGeoKey == ModelTypeCodes.Projected) && ((int)tags.ProjectedCSTypeGeoKey > 0) && (tags.ProjectedCSTypeGeoKey != ProjectedCSTypeCodes.UserDefined))
                        {
                            projInfo = ProjectionInfo.FromEpsgCode((int)tags.ProjectedCSTypeGeoKey);
                        }
                        else if ((tags.GTModelTypeGeoKey == ModelTypeCodes.Geographic) && (tags.GeographicTypeGeoKey == GeographicCSTypeCodes.GCS_WGS_84))
                        {
                            projInfo = ProjectionInfo.FromEpsgCode((int)tags.GeographicTypeGeoKey);
                        }
                        Console.WriteLine("============ lasGeoKeys END");
                    }
                    // PointReturns is left null here. LasReturnsJob fills it in from the file
                    // header later.
                    dict.Add(filename, new LasDetails
                    {
                        Extent = extent,
                        IsLatLong = isLatLong,
                        ProjInfo = projInfo,
                        PointReturns = null
                    });
                }
                // Becomes args.Result in RunWorkerCompleted unless DoWork returned early on cancel
                // or threw.
                args.Result = dict;
            }
            /// <summary>
            /// Adapter passed to determineExtentOfLasData so its progress messages flow through the
            /// worker.
            /// </summary>
            internal void ReportProgress(int progress, string status)
            {
                worker.ReportProgress(progress, status);
            }

            /// <summary>
            /// Runs on the thread that started the worker. It copies the percentage and text to the
            /// busy indicator, then turns a user cancel on the indicator into CancelAsync once.
            /// UserState must be non-null, or ToString throws.
            /// </summary>
            internal void ProgressChanged(object s, ProgressChangedEventArgs args)
            {
                owner.BusyIndicationStatus.BusyIndicatorProgressValue = args.ProgressPercentage;
                owner.BusyIndicationStatus.BusyIndicatorText = args.UserState.ToString();

                // Skips CancelAsync when a cancel is already pending, so repeated reports do not
                // request it again.
                if (!worker.CancellationPending)
                {
                    if (owner.BusyIndicationStatus.IsCancelled)
                    {
                        worker.CancelAsync();
                    }
                }
            }

            /// <summary>
            /// Resets the busy indicator before checking the outcome, so it clears on cancel, on
            /// error and on success alike.
            /// </summary>
            internal void RunWorkerCompleted(object s, RunWorkerCompletedEventArgs args)
            {
                owner.BusyIndicationStatus.FinishAndResetCancelled();

                // A cancelled run shows no dialog and does not pass anything on.
                if (args.Cancelled)
                    return;

                // Errors are sent to telemetry and shown to the user, and the import stops there.
                if (args.Error != null)
                {
                    CommonLib.Telemetry.TrackException(args.Error);
                    System.Windows.MessageBox.Show(owner._parentWindow, "Failed to import file." + Environment.NewLine +
                                               "We recommend you check the file state." + Environment.NewLine +
                                               Environment.NewLine +
                                               "Error Message: " + Environment.NewLine +
                                               args.Error.Message,
                                                "Error");
                    return;
                }

                // The DoWork result, containing one entry for every name in filenames.
                System.Collections.Generic.Dictionary<string, LasDetails> dict = (System.Collections.Generic.Dictionary<string, LasDetails>)args.Result;

                double utmZone = owner.ProjVars.UtmZone;
                string utmNS = owner.ProjVars.UtmNs;

                ProjectionInfo projInfoProject = null;
                // Goes through the files in list order and opens one projection dialog, titled
                // with the file name, for each file that has no derived projection.
                foreach (var filename in filenames)
                {
                    if (dict[filename].ProjInfo == null)
                    {
                        CommonWindows.WindowSelectProjection selectProjectionWindow = new CommonWindows.WindowSelectProjection(null)
                        {
                            Title = Path.GetFileName(filename),
                            Owner = owner._parentWindow
                        };
                        selectProjectionWindow.ShowDialog();
                        // Cancelling any dialog abandons the whole import. Projections already
                        // chosen for earlier files are left in dict, and readPointClassesFromLas
                        // is not called.
                        if (selectProjectionWindow.IsCancelled)
                        {
                            return;
                        }
                        // The choice applies only to this file. Each unresolved file gets its own
                        // dialog.
                        projInfoProject = selectProjectionWindow.GetSelectedProjectionInfo();
                        dict[filename].ProjInfo = projInfoProject;
                    }
                }

                // Called only when every file has a ProjInfo, whether derived or chosen by the
                // user.
                owner.readPointClassesFromLas(dict);
            }
        }
        /// <summary>
        /// Worker job that opens each listed LAS/LAZ file and copies the header's point counts per
        /// return into its LasDetails. It then passes the dictionary to
        /// owner.readPointClassificationsFromLas.
        /// </summary>
        class LasReturnsJob
        {
            public Dictionary<string, LasDetails> lasDetails;
            public BackgroundWorker worker;

            public ctrlGradeDesign owner;

            /// <summary>
            /// Runs on the worker thread. It does not check for cancellation, so every listed file
            /// is read. Files that no longer exist are skipped and keep PointReturns null. The same
            /// dictionary instance is returned as the result.
            /// </summary>
            internal void DoWork(object s, DoWorkEventArgs args)
            {
                foreach (var filename in lasDetails.Keys)
                {
                    // A new reader is created for each file.
                    laszip lasZipReader = laszip.create();

                    if (File.Exists(filename))
                    {
                        worker.ReportProgress(0, "Reading " + Path.GetFileName(filename));
                        lasZipReader.clean();
                        // Set to true only when the extension is .laz, compared
                        // case-insensitively. It is passed to open_reader by ref.
                        bool filter = Path.GetExtension(filename).ToLowerInvariant() == ".laz";
                        lasZipReader.open_reader(filename, ref filter);

                        // Only header fields are read here, no point records, so this step stays
                        // fast even for large files.
                        uint[] numberOfPointsByReturn = lasZipReader.header.number_of_points_by_return;
                        lasDetails[filename].PointReturns = numberOfPointsByReturn;

                        lasZipReader.close_reader();
                    }
                }
                // The dictionary has been changed in place and is also returned for
                // RunWorkerCompleted.
                args.Result = lasDetails;
            }

            /// <summary>
            /// Mirrors the LasExtentJob handler: it updates the indicator and requests cancellation
            /// once when the user cancels.
            /// </summary>
            internal void ProgressChanged(object s, ProgressChangedEventArgs args)
            {
                owner.BusyIndicationStatus.BusyIndicatorProgressValue = args.ProgressPercentage;
                owner.BusyIndicationStatus.BusyIndicatorText = args.UserState.ToString();

                if (!worker.CancellationPending)
                {
                    if (owner.BusyIndicationStatus.IsCancelled)
                    {
                        worker.CancelAsync();
                    }
                }
            }

            /// <summary>
            /// Resets the indicator first. Cancel and error end the chain, and on success the
            /// filled dictionary goes to readPointClassificationsFromLas. Unlike LasExtentJob,
            /// errors here are not sent to telemetry.
            /// </summary>
            internal void RunWorkerCompleted(object s, RunWorkerCompletedEventArgs args)
            {
                owner.BusyIndicationStatus.FinishAndResetCancelled();

                if (args.Cancelled)
                    return;

                if (args.Error != null)
                {
                    System.Windows.MessageBox.Show(owner._parentWindow, "Failed to analyze lidar file." + Environment.NewLine +
                                               "We recommend you check your file." + Environment.NewLine +
                                               Environment.NewLine +
                                               "Detail: " + Environment.NewLine +
                                               args.Error.Message,
                                                "Error");
                    return;
                }

                // Uses an "as" cast, so a result of another type would arrive as null.
                System.Collections.Generic.Dictionary<string, LasDetails> dict = args.Result as System.Collections.Generic.Dictionary<string, LasDetails>;
                owner.readPointClassificationsFromLas(dict);                
            }
        }
        partial class LasClassificationJob
        {
            /// <summary>
            /// The files to scan are the dictionary keys. Values are not read.
            /// </summary>
            public Dictionary<string, LasDetails> lasDetails;
            public BackgroundWorker worker;

            public ctrlGradeDesign owner;

            /// <summary>
            /// Runs on the worker thread and reads every point of every file to count points by LAS
            /// classification. It checks for a pending cancel before each file and before each
            /// point.
            /// </summary>
            internal void DoWork(object s, DoWorkEventArgs args)
            {
                // Maps a classification value to its point count, summed over all files. For
                // example, 1,200 class-2 points in one file and 800 in another give 2 → 2000.
                Dictionary<int, ulong> histogram = new Dictionary<int, ulong>();
                laszip lasZipReader;
                string filename;
                bool filter;
                // Declared outside the file loop. It is set by get_number_of_point for each file
                // that opens.
                long numPoints = 0;
                // Dictionary order is not guaranteed, so files may not be read in the order they
                // were added.
                foreach (var tuple in lasDetails)
                {
                    // Breaks out of the file loop. The cancel only takes effect after the current
                    // file has ended.
                    if (worker.CancellationPending)
                    {
                        args.Cancel = true;
                        break;
                    }
                    // A new reader is created for each file, and close_reader is called on it
                    // whether or not the file existed.
                    lasZipReader = laszip.create();
                    filename = tuple.Key;
                    if (File.Exists(filename))
                    {
                        lasZipReader.clean();
                        filter = Path.GetExtension(filename).ToLowerInvariant() == ".laz";
                        lasZipReader.open_reader(filename, ref filter);
                        // Loads this file's total point count into numPoints, which bounds the
                        // point loop.
                        lasZipReader.get_number_of_point(ref numPoints);

                        int oldProgress = 0;
                        int progress = 0;
                        // A break on cancel leaves only this loop. The reader is still closed, and
                        // the outer loop stops at its next check.
                        for (int i = 0; i < numPoints; i++)
                        {
                            if (worker.CancellationPending)
                            {
                                args.Cancel = true;
                                break;
                            }
                            lasZipReader.read_point();
                            // The first point of a class adds the key with a count of 1, and later
                            // points increment it.
                            if (histogram.ContainsKey(lasZipReader.point.classification))
                            {
                                histogram[lasZipReader.point.classification]++;
                            }
                            else
                            {
                                histogram.Add(lasZipReader.point.classification, 1);
                            }

                            // Rounds to the nearest whole percent. With 1000 points, i = 6 gives
                            // 0.6 → 1, the first value above 0.
                            progress = Convert.ToInt32(100.0 * i / numPoints);

                            // Reports only when the whole percentage goes up, so each file sends
                            // at most about 100 progress messages no matter how many points it
                            // has.
                            if (progress > oldProgress)
                            {
                                oldProgress = progress;
                                worker.ReportProgress(oldProgress, "Classifying " + Path.GetFileName(filename));
                            }
                        }
                    }
                    // The reader is closed after each file, including one cut short by a cancel.
                    lasZipReader.close_reader();
                }
                // The histogram is set even when cancelled, but the BackgroundWorker result is not
                // readable after a cancel.
                args.Result = histogram;
            }

            /// <summary>
            /// Same indicator update and one-time cancel request as the other lidar jobs.
            /// </summary>
            internal void ProgressChanged(object s, ProgressChangedEventArgs args)
            {
                owner.BusyIndicationStatus.BusyIndicatorProgressValue = args.ProgressPercentage;
                owner.BusyIndicationStatus.BusyIndicatorText = args.UserState.ToString();

                if (!worker.CancellationPending)
                {
                    if (owner.BusyIndicationStatus.IsCancelled)
                    {
                        worker.CancelAsync();
                    }
                }
            }
        }

        /// <summary>
        /// A single shared Instance and a set of static delegate fields, whose signatures match the
        /// small instance methods below. The methods are pure selectors, filters and conversions
        /// with no shared state.
        /// </summary>
        [Serializable]
        sealed class CachedLambdas
        {
            /// <summary>
            /// Created once when the type is first used and shared by all callers.
            /// </summary>
            public static readonly CachedLambdas Instance = new CachedLambdas();
            /// <summary>
            /// Plain static fields with no initializer, so each one is null until it is assigned.
            /// </summary>
            public static Func<string, bool> StringFilter1;
            public static Func<ControlLayerManagement.Models.ElevationLayerVariables, bool> ElevationLayerFilter1;
            public static Func<ControlLayerManagement.Models.ElevationLayerVariables, bool> ElevationLayerFilter2;
            public static Func<ControlLayerManagement.Models.ElevationLayerVariables, bool> ElevationLayerFilter3;
            public static Func<System.Windows.Point, System.Windows.Media.Media3D.Point3D> PointTo3D;
            public static Func<ControlLayerManagement.Models.LayerVariables, bool> LayerFilter1;
            public static Func<ControlLayerManagement.Models.LayerVariables, ControlLayerManagement.Models.LayerVariables> LayerSelector1;
            public static Func<ControlLayerManagement.Models.LayerVariables, bool> LayerFilter2;
            public static Func<ControlLayerManagement.Models.LayerVariables, bool> LayerFilter3;
            public static Func<ControlLayerManagement.Models.LayerVariables, bool> LayerFilter4;
            public static Func<ControlLayerManagement.Models.LayerVariables, bool> LayerFilter5;
            public static Func<ControlLayerManagement.Models.LayerVariables, bool> LayerFilter6;
            public static Func<ControlLayerManagement.Models.LayerVariables, bool> LayerFilter7;
            public static Func<ControlLayerManagement.Models.LayerVariables, bool> LayerFilter8;
            public static Func<ControlLayerManagement.Models.LayerVariables, bool> LayerFilter9;
            public static Func<ControlLayerManagement.Models.LayerVariables, bool> LayerFilter10;
            public static Func<ControlLayerManagement.Models.LayerVariables, bool> LayerFilter11;
            public static Func<ControlLayerManagement.Models.LayerVariables, ControlOverlays.Models.PointOverlay> PointOverlaySelector;
            public static Func<ControlLayerManagement.Models.LayerVariables, bool> LayerFilter12;
            public static Func<ControlLayerManagement.Models.LayerVariables, bool> LayerFilter13;
            public static Func<ControlLayerManagement.Models.LayerVariables, MapLib.IExportAsMarkers> MarkerExporterSelector;
            public static Func<ControlLayerManagement.Models.LayerVariables, bool> LayerFilter14;
            public static Func<ControlLayerManagement.Models.LayerVariables, bool> LayerFilter15;
            public static Func<ControlLayerManagement.Models.LayerVariables, bool> LayerFilter16;
            public static Func<ControlLayerManagement.Models.LayerVariables, bool> LayerFilter17;
            public static Func<ControlLayerManagement.Models.LayerVariables, bool> LayerFilter18;
            public static Func<ControlLayerManagement.Models.LayerVariables, bool> LayerFilter19;
            public static Func<string, string> StringTransform1;
            public static Func<CommonWindows.LasCheckboxItem, int> LasClassSelector;
            public static Func<System.Collections.Generic.KeyValuePair<int, ulong>, ulong[]> HistogramEntryToRow;
            public static Func<int, uint> IntToUInt;
            public static Func<CommonLib.HelperCode.XYZPoint, double> CoordinateSelector1;
            public static Func<CommonLib.HelperCode.XYZPoint, double> CoordinateSelector2;
            public static Func<CommonLib.HelperCode.XYZPoint, double> CoordinateSelector3;
            public static Func<CommonLib.HelperCode.XYZPoint, double> CoordinateSelector4;
            public static Func<CommonLib.HelperCode.XYZPoint, double> CoordinateSelector5;
            public static Func<CommonLib.HelperCode.XYZPoint, double> CoordinateSelector6;
            public static Action CollectGarbage;
            public static Func<CommonLib.HelperCode.XYZPoint, double> CoordinateSelector7;
            public static Func<CommonLib.HelperCode.XYZPoint, double> CoordinateSelector8;
            public static Func<CommonLib.HelperCode.XYZPoint, double> CoordinateSelector9;
            public static Func<CommonLib.HelperCode.XYZPoint, double> CoordinateSelector10;
            public static Func<CommonLib.HelperCode.XYZPoint, double> CoordinateSelector11;
            public static Func<CommonLib.HelperCode.XYZPoint, double> CoordinateSelector12;
            public static Func<CommonLib.HelperCode.XYZPoint, double> CoordinateSelector13;
            public static Func<CommonLib.HelperCode.XYZPoint, double> CoordinateSelector14;
            public static Func<CommonLib.HelperCode.XYZPoint, double> CoordinateSelector15;
            public static Func<double[], double> ArrayItemSelector1;
            public static Func<double[], double> ArrayItemSelector2;
            public static Func<System.Tuple<string, MapLib.PointsStore, MapLib.RasterStore>, string> StoreNameSelector;
            public static Func<DotSpatial.Data.IFeature, bool> FeatureFilter;
            public static Func<DotSpatial.Topology.Coordinate, double> FeatureCoordinateSelector1;
            public static Func<DotSpatial.Topology.Coordinate, double> FeatureCoordinateSelector2;
            public static Func<DotSpatial.Topology.Coordinate, double> FeatureCoordinateSelector3;
            public static Func<DotSpatial.Topology.Coordinate, double> FeatureCoordinateSelector4;
            public static Func<System.ValueTuple<string, AgGateway.ADAPT.ApplicationDataModel.LoggedData.OperationData>, string> OperationNameSelector;
            public static Func<string, string> StringTransform2;
            public static Func<string, System.IO.DirectoryInfo> DirectorySelector;
            public static Func<System.IO.DirectoryInfo, string> DirectoryNameSelector;
            public static Func<System.Tuple<JdEicHelpers.LogMetadata, System.Collections.Generic.List<System.Collections.Generic.List<string>>>, string> LogFieldSelector1;
            public static Func<System.Tuple<JdEicHelpers.LogMetadata, System.Collections.Generic.List<System.Collections.Generic.List<string>>>, string> LogFieldSelector2;
            public static Func<System.Tuple<JdEicHelpers.LogMetadata, System.Collections.Generic.List<System.Collections.Generic.List<string>>>, string> LogFieldSelector3;
            public static Func<System.Tuple<JdEicHelpers.LogMetadata, System.Collections.Generic.List<System.Collections.Generic.List<string>>>, int> LogCountSelector;
            public static Func<System.Tuple<JdEicHelpers.LogMetadata, System.Collections.Generic.List<System.Collections.Generic.List<string>>>, string> LogFieldSelector4;
            public static Func<System.Tuple<JdEicHelpers.LogMetadata, System.Collections.Generic.List<System.Collections.Generic.List<string>>>, string> LogFieldSelector5;
            public static Func<System.Tuple<JdEicHelpers.LogMetadata, System.Collections.Generic.List<System.Collections.Generic.List<string>>>, string> LogFieldSelector6;
            public static Func<System.Tuple<JdEicHelpers.LogMetadata, System.Collections.Generic.List<System.Collections.Generic.List<string>>>, string> LogFieldSelector7;
            public static Func<System.Tuple<JdEicHelpers.LogMetadata, System.Collections.Generic.List<System.Collections.Generic.List<string>>>, string> LogFieldSelector8;
            public static Func<System.Tuple<JdEicHelpers.LogMetadata, System.Collections.Generic.List<System.Collections.Generic.List<string>>>, string> LogFieldSelector9;
            public static Func<System.Tuple<JdEicHelpers.LogMetadata, System.Collections.Generic.List<System.Collections.Generic.List<string>>>, string> LogFieldSelector10;
            public static Func<ControlLayerManagement.Models.LayerVariables, bool> LayerFilter20;
            public static Func<ControlLayerManagement.Models.LayerVariables, ControlLayerManagement.Models.ElevationLayerVariables> ElevationLayerSelector1;
            public static Func<ControlLayerManagement.Models.LayerVariables, bool> LayerFilter21;
            public static Func<ControlLayerManagement.Models.LayerVariables, ControlLayerManagement.Models.ElevationLayerVariables> ElevationLayerSelector2;
            public static Func<MapLib.LineworkPath, bool> LineworkPathFilter;
            public static Func<ControlLayerManagement.Models.LayerVariables, bool> LayerFilter22;
            public static Func<MapLib.IExportAsLinework, System.Collections.Generic.IEnumerable<MapLib.LineworkPath>> LineworkPathsSelector;
            public static Func<ControlLayerManagement.Models.ElevationLayerVariables, bool> ElevationLayerFilter4;
            public static Func<ControlLayerManagement.Models.LayerVariables, bool> LayerFilter23;
            public static Func<System.Type, bool> TypeFilter;
            public static Func<System.Type, string> TypeNameSelector;
            public static Func<ControlLayerManagement.Models.LayerVariables, bool> LayerFilter24;
            public static Func<MapLib.ILayerPreviewInfo, string> PreviewNameSelector;
            public static Func<MapLib.ILayerPreviewInfo, int> PreviewIndexSelector;
            public static Func<string, bool> StringFilter2;
            /// <summary>
            /// Lifts a 2D point onto the plane Z = 0. For example, (5, 7) becomes (5, 7, 0).
            /// </summary>
            internal System.Windows.Media.Media3D.Point3D ToPoint3D(System.Windows.Point p)
            {
                return new System.Windows.Media.Media3D.Point3D(p.X, p.Y, 0);
            }

            /// <summary>
            /// The parameter is typed as LayerVariables, so the result depends on that type's
            /// IsActiveRealSurface.
            /// </summary>
            internal bool IsActiveRealSurface(ControlLayerManagement.Models.LayerVariables elv)
            {
                return elv.IsActiveRealSurface;
            }

            /// <summary>
            /// Type test only. Subclasses of PolylineOverlay also match, and null returns false.
            /// </summary>
            internal bool IsPolylineOverlay(ControlLayerManagement.Models.LayerVariables l)
            {
                return l is ControlOverlays.Models.PolylineOverlay;
            }

            internal bool IsContourLinesOverlay(ControlLayerManagement.Models.LayerVariables l)
            {
                return l is ControlOverlays.Models.ContourLinesOverlay;
            }

            /// <summary>
            /// Returns true for any layer that implements IExportAsMarkers. AsMarkerExporter gives
            /// the same layer typed as that interface, or null.
            /// </summary>
            internal bool IsMarkerExporter(ControlLayerManagement.Models.LayerVariables l)
            {
                return l is MapLib.IExportAsMarkers;
            }

            internal MapLib.IExportAsMarkers AsMarkerExporter(ControlLayerManagement.Models.LayerVariables l)
            {
                return l as MapLib.IExportAsMarkers;
            }

            internal bool IsPolylineOverlayLayer(ControlLayerManagement.Models.LayerVariables l)
            {
                return l is ControlOverlays.Models.PolylineOverlay;
            }

            internal bool IsContourLinesOverlayLayer(ControlLayerManagement.Models.LayerVariables l)
            {
                return l is ControlOverlays.Models.ContourLinesOverlay;
            }

            /// <summary>
            /// Gets the LAS class number from a checkbox item.
            /// </summary>
            internal int GetLasClass(CommonWindows.LasCheckboxItem cb)
            {
                return cb.LasClass;
            }

            /// <summary>
            /// Turns a histogram entry into a two-element row [class, count]. For example, (2,
            /// 1500) becomes [2, 1500].
            /// </summary>
            internal ulong[] ToHistogramRow(KeyValuePair<int, ulong> k)
            {
                return new ulong[] { (ulong)k.Key, k.Value };
            }

            /// <summary>
            /// A negative input wraps in an unchecked context. For example, −1 becomes 4294967295.
            /// </summary>
            internal uint ToUInt(int u)
            {
                return (uint)u;
            }

            /// <summary>
            /// The GetX, GetY and GetZ methods each return one coordinate of the point as it is.
            /// The numbered variants match separate delegate fields but behave the same.
            /// </summary>
            internal double GetX1(CommonLib.HelperCode.XYZPoint p)
            {
                return p.X;
            }

            internal double GetY1(CommonLib.HelperCode.XYZPoint p)
            {
                return p.Y;
            }

            internal double GetX2(CommonLib.HelperCode.XYZPoint p)
            {
                return p.X;
            }

            internal double GetX3(CommonLib.HelperCode.XYZPoint p)
            {
                return p.X;
            }

            internal double GetY2(CommonLib.HelperCode.XYZPoint p)
            {
                return p.Y;
            }

            internal double GetY3(CommonLib.HelperCode.XYZPoint p)
            {
                return p.Y;
            }

            /// <summary>
            /// Runs a full collection, waits for finalizers, then collects again so objects
            /// released by those finalizers are reclaimed. This blocks the calling thread until it
            /// finishes.
            /// </summary>
            internal void ForceGarbageCollection()
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }

            internal double GetX4(CommonLib.HelperCode.XYZPoint p)
            {
                return p.X;
            }

            internal double GetY4(CommonLib.HelperCode.XYZPoint p)
            {
                return p.Y;
            }

            /// <summary>
            /// Returns the elevation component, unlike the X and Y selectors around it.
            /// </summary>
            internal double GetZ1(CommonLib.HelperCode.XYZPoint p)
            {
                return p.Z;
            }

            internal double GetX5(CommonLib.HelperCode.XYZPoint p)
            {
                return p.X;
            }

            internal double GetX6(CommonLib.HelperCode.XYZPoint p)
            {
                return p.X;
            }

            internal double GetY5(CommonLib.HelperCode.XYZPoint p)
            {
                return p.Y;
            }

            internal double GetY6(CommonLib.HelperCode.XYZPoint p)
            {
                return p.Y;
            }

            internal double GetZ2(CommonLib.HelperCode.XYZPoint p)
            {
                return p.Z;
            }

            internal double GetZ3(CommonLib.HelperCode.XYZPoint p)
            {
                return p.Z;
            }

            /// <summary>
            /// Needs at least one element, and GetSecond needs at least two, or they throw
            /// IndexOutOfRangeException.
            /// </summary>
            internal double GetFirst(double[] a)
            {
                return a[0];
            }

            internal double GetSecond(double[] a)
            {
                return a[1];
            }

            /// <summary>
            /// Returns the string in the first slot of the name, points and raster tuple.
            /// </summary>
            internal string GetName(System.Tuple<string, MapLib.PointsStore, MapLib.RasterStore> o)
            {
                return o.Item1;
            }
        }
    }
}
