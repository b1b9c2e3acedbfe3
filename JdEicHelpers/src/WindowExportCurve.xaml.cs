/*
 * Shows a WPF dialog that collects client, farm, field, profile, system type and an output
 * location, then writes guidance paths and/or point labels through an RCD model factory. The
 * constructors turn raw point lists into guidance-path objects, fix the allowed curve types and
 * pick an initial CurveType from the first path; the dialog then binds to its own dependency
 * properties. The OK command runs ExportCurves on a worker thread. ExportCurves may first convert
 * the paths to the chosen curve type, exports a setup stream, then writes flags into a zip and/or
 * one guidance stream chosen by the first path's runtime type. Adaptive and AB curve sets get
 * extra points before export so that split segments end with gaps of at most 10 m, and their
 * points are stored relative to a reference point with marker slope values.
 */
using CommonLib;
using CommonLib.HelperCode;
using ControlOverlays.Models;
using Ionic.Zip;
using JohnDeere.EIC.Models.RCD;
using JohnDeere.EIC.Models.RCD.Enums;
using JohnDeere.EIC.Models.RCD.Setup;
using JohnDeere.EIC.Models.RCD.Spatial;
using JohnDeere.EIC.ModelsImpl.Factories;
using JohnDeere.EIC.SpatialTools;
using JohnDeere.EIC.SpatialTools.Interfaces;
using JohnDeere.RepresentationSystem;
using JohnDeere.UnitSystem;
using Newtonsoft.Json;
using Ookii.Dialogs.Wpf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using static NGettext.Wpf.Translation;
using HelperCode = CommonLib.HelperCode;

namespace JdEicHelpers
{
    public partial class WindowExportCurve : Window
    {
        #region Constant / Static Strings
        /// <summary>
        /// Display names of the curve types. The same strings fill CurveTypes, are matched against
        /// allowable-type lists and against the type string calcCurrentCurveType returns, and
        /// become SWM track names, so changing one changes every comparison that uses it.
        /// </summary>
        private static readonly string CURVE_ABLINE = "AB Line";
        private static readonly string CURVE_ABCURVE = "AB Curve";
        private static readonly string CURVE_ADAPTIVECURVE = "Adaptive Curve";
        /// <summary>
        /// Requests export of all adaptive curve sets as one merged curved track line instead of
        /// one track line per set.
        /// </summary>
        private static readonly string CURVE_ADAPTIVECURVE_ALL = "Adaptive Curve (all in one)";
        private static readonly string CURVE_DITCHTRACKS = "Ditch Tracks";
        private static readonly string CURVE_LEVEETRACKS = "Levee Tracks";

        /// <summary>
        /// Static routed command for the dialog's OK action; okCommandHandler and
        /// okCommandCanExecute below have the matching Executed and CanExecute signatures.
        /// </summary>
        public static RoutedUICommand OkCommand = new RoutedUICommand(
        "OkCommand", "OkCommand", typeof(WindowExportCurve));
        #endregion

        /// <summary>
        /// Win32 window-style read and write, used only by OnSourceInitialized to remove the
        /// minimize box.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern int GetWindowLong(IntPtr hwnd, int index);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        private static extern int SetWindowLong(IntPtr hwnd, int index, int value);

        #region Initialization / Construction
        /// <summary>
        /// Takes guidance paths that are already built; Client, Farm and Field keep their
        /// dependency-property defaults.
        /// </summary>
        public WindowExportCurve(List<IGuidancePath> paths, Guid hostId, List<string> allowableCurveTypes = null)
        {
            WindowExportCurveEx(paths, hostId, allowableCurveTypes);
        }

        /// <summary>
        /// Blank or whitespace client, farm or field arguments leave the matching default, such as
        /// Default Client, in place rather than clearing it.
        /// </summary>
        public WindowExportCurve(string client, string farm, string field, List<IGuidancePath> paths, Guid hostId, List<string> allowableCurveTypes = null)
        {
            if (!string.IsNullOrWhiteSpace(client))
                Client = client;
            if (!string.IsNullOrWhiteSpace(farm))
                Farm = farm;
            if (!string.IsNullOrWhiteSpace(field))
                Field = field;

            WindowExportCurveEx(paths, hostId, allowableCurveTypes);
        }

        /// <summary>
        /// Wraps one named point list into guidance paths through getGuidancePaths, where the first
        /// allowable curve type decides what kind of path is built.
        /// </summary>
        public WindowExportCurve(string client, string farm, string field, List<XYZPoint> path, string pathName, Guid hostId, List<string> allowableCurveTypes = null)
        {
            if (!string.IsNullOrWhiteSpace(client))
                Client = client;
            if (!string.IsNullOrWhiteSpace(farm))
                Farm = farm;
            if (!string.IsNullOrWhiteSpace(field))
                Field = field;

            // Two points are the minimum for a line, so a null or one-point list is rejected
            // before any path object is built.
            if (path == null || path.Count < 2)
                throw new ArgumentOutOfRangeException("The guidance line path must contain at least 2 valid and distinct waypoints");

            IEnumerable<IGuidancePath> guidancePaths = getGuidancePaths(client, farm, field, path, pathName, allowableCurveTypes);
            WindowExportCurveEx(guidancePaths.ToList(), hostId, allowableCurveTypes);
        }

        /// <summary>
        /// Converts each WPF point to an XYZPoint with Z fixed at 0.0 and keeps each tuple's name,
        /// then validates through the same shared body as the list overload.
        /// </summary>
        public WindowExportCurve(string client, string farm, string field, IEnumerable<Tuple<string, List<System.Windows.Point>>> paths, Guid hostId, List<string> allowableCurveTypes = null)
        {
            List<Tuple<string, List<XYZPoint>>> pathList = new List<Tuple<string, List<XYZPoint>>>();
            foreach (var pathTuple in paths)
                pathList.Add(Tuple.Create(pathTuple.Item1, pathTuple.Item2.Select(p => new XYZPoint(p.X, p.Y, 0.0)).ToList()));

            windowExportCurve(client, farm, field, pathList, hostId, allowableCurveTypes);
        }

        /// <summary>
        /// pointLabels lets callers export flags. When labels are present, the path list may be
        /// empty or null.
        /// </summary>
        public WindowExportCurve(string client, string farm, string field, List<Tuple<string, List<XYZPoint>>> paths, Guid hostId, List<string> allowableCurveTypes = null, List<PointLabel> pointLabels = null)
        {
            windowExportCurve(client, farm, field, paths, hostId, allowableCurveTypes, pointLabels);
        }

        /// <summary>
        /// Shared body of the tuple-list constructors: it applies non-blank names, validates the
        /// input, stores the point labels, builds the guidance paths and hands off to
        /// WindowExportCurveEx. It throws when there are neither paths nor labels.
        /// </summary>
        private void windowExportCurve(string client, string farm, string field, List<Tuple<string, List<XYZPoint>>> paths, Guid hostId, List<string> allowableCurveTypes, List<PointLabel> pointLabels = null)
        {
            if (!string.IsNullOrWhiteSpace(client))
                Client = client;
            if (!string.IsNullOrWhiteSpace(farm))
                Farm = farm;
            if (!string.IsNullOrWhiteSpace(field))
                Field = field;

            //ensure paths and points are valid
            if ((paths != null && paths.Any()) || (pointLabels != null && pointLabels.Any()))
            {
                // A null path list is taken as an empty one, so label-only exports may pass null.
                paths ??= new List<Tuple<string, List<XYZPoint>>>();
                // Every named path must hold at least two points, and one bad path rejects the
                // whole set. In a label-only call the list is empty and the loop does nothing.
                foreach (List<XYZPoint> path in paths.Select(p => p.Item2).ToList())
                {
                    if (path == null || path.Count < 2)
                        throw new ArgumentOutOfRangeException("The guidance line path must contain at least 2 valid and distinct waypoints");
                }

                // This is the only route that sets PointLabels; the other constructors leave it at
                // its null default.
                PointLabels = pointLabels;
                // No paths means a label-only export, so an empty list is used instead of asking
                // getGuidancePaths to build a track from nothing.
                IEnumerable<IGuidancePath> guidancePaths = paths.Any() ? getGuidancePaths(client, farm, field, paths, allowableCurveTypes) : new List<IGuidancePath>();
                WindowExportCurveEx(guidancePaths.ToList(), hostId, allowableCurveTypes);
            }
            else
                throw new ArgumentOutOfRangeException("The guidance line paths must contain at least 1 valid path");
        }

        /// <summary>
        /// Common initialization that each constructor reaches once, so InitializeComponent runs
        /// once per window. The Client, Farm, Field and PointLabels values set before this call
        /// survive it.
        /// </summary>
        public void WindowExportCurveEx(List<IGuidancePath> paths, Guid hostId, List<string> allowableCurveTypes = null)
        {
            InitializeComponent();
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Paths = paths;
            HostId = hostId;
            // A non-empty caller list replaces the full set of six types; an empty list counts as
            // none given.
            if (allowableCurveTypes != null && allowableCurveTypes.Count > 0)
                CurveTypes = allowableCurveTypes;
            else
            {
                CurveTypes = new List<string>() {
                    CURVE_ABLINE,
                    CURVE_ABCURVE,
                    CURVE_ADAPTIVECURVE,
                    CURVE_ADAPTIVECURVE_ALL,
                    CURVE_DITCHTRACKS,
                    CURVE_LEVEETRACKS
                };
            }

            // With paths, the initial selection follows the first path's type. For a label-only
            // export it is the first allowed type.
            if (paths.Count > 0)
                CurveType = calcCurrentCurveType(paths, CurveTypes);
            else
                CurveType = CurveTypes.FirstOrDefault();

            Loaded += windowExportCurve_Loaded;
        }

        /// <summary>
        /// Maps only the first path's runtime type to a curve-type string; later paths are not
        /// inspected. An adaptive curve set reports the all-in-one choice when that choice is among
        /// the valid types, and otherwise its own EicObjectType. A type not listed here yields an
        /// empty string.
        /// </summary>
        private static string calcCurrentCurveType(List<IGuidancePath> paths, IEnumerable<string> validCurveTypes)
        {
            string currentCurveType = string.Empty;
            if (paths[0] is ABLine)
                currentCurveType = paths[0].EicObjectType;
            else if (paths[0] is AdaptiveCurveSet)
            {
                if (validCurveTypes.Contains(CURVE_ADAPTIVECURVE_ALL))
                    currentCurveType = CURVE_ADAPTIVECURVE_ALL;
                else
                    currentCurveType = paths[0].EicObjectType;
            }
            else if (paths[0] is ABCurveSet)
                currentCurveType = paths[0].EicObjectType;
            else if (paths[0] is SwmCurveSet)
                currentCurveType = paths[0].EicObjectType;

            return currentCurveType;
        }

        /// <summary>
        /// The native handle exists only once the source is initialized, so the style change is
        /// made here rather than in the constructor.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // Get this window's handle
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            // Change the window style to not show a minimize button
            const int GWL_STYLE = -16;
            const int WS_MINIMIZEBOX = 0x00020000;
            // Read-modify-write keeps every other style bit; only WS_MINIMIZEBOX is masked off.
            int extendedStyle = GetWindowLong(hwnd, GWL_STYLE);
            SetWindowLong(hwnd, GWL_STYLE, extendedStyle & ~WS_MINIMIZEBOX);
        }

        /// <summary>
        /// Single-path convenience form that wraps the point list and its name in a one-element
        /// tuple array.
        /// </summary>
        private static IEnumerable<IGuidancePath> getGuidancePaths(string client, string farm, string field, List<XYZPoint> path, string pathName, List<string> allowableCurveTypes)
        {
            return getGuidancePaths(client, farm, field, new Tuple<string, List<XYZPoint>>[] { Tuple.Create(pathName, path) }, allowableCurveTypes);
        }

        /// <summary>
        /// Chooses the builder from the first allowable curve type only. Ditch or levee types
        /// produce one SWM track set that holds every input path. Either adaptive type, or AB
        /// Curve, adds whatever sets CreatePathFromPoints returns for the paths. Having no
        /// allowable list at all falls back to a ditch-track set.
        /// </summary>
        private static IEnumerable<IGuidancePath> getGuidancePaths(string client, string farm, string field, IEnumerable<Tuple<string, List<XYZPoint>>> paths, List<string> allowableCurveTypes)
        {
            List<IGuidancePath> guidancePaths = null;
            if (allowableCurveTypes != null && allowableCurveTypes.Count > 0)
            {
                if (allowableCurveTypes[0] == CURVE_DITCHTRACKS || allowableCurveTypes[0] == CURVE_LEVEETRACKS)
                    guidancePaths = new List<IGuidancePath>() { CreatePathFromPoints.CreateSwmTrack(client, farm, field, paths.ToList(), allowableCurveTypes[0]) };
                else
                {
                    if (allowableCurveTypes[0] == CURVE_ADAPTIVECURVE || allowableCurveTypes[0] == CURVE_ADAPTIVECURVE_ALL)
                    {
                        guidancePaths = new List<IGuidancePath>();
                        guidancePaths.AddRange(CreatePathFromPoints.CreateAdaptiveCurveSet(client, farm, field, paths));
                    }
                    else if (allowableCurveTypes[0] == CURVE_ABCURVE)
                    {
                        guidancePaths = new List<IGuidancePath>();
                        guidancePaths.AddRange(CreatePathFromPoints.CreateABCurveSet(client, farm, field, paths));
                    }
                }
            }
            else
                guidancePaths = new List<IGuidancePath>() { CreatePathFromPoints.CreateSwmTrack(client, farm, field, paths.ToList(), CURVE_DITCHTRACKS) };

            return guidancePaths;
        }

        /// <summary>
        /// DataContext is assigned on load, so bindings resolve against this window's properties
        /// only once it is shown. IsOkayClicked is reset here so that it turns true only after a
        /// successful export.
        /// </summary>
        private void windowExportCurve_Loaded(object sender, RoutedEventArgs e)
        {
            DataContext = this;

            IsOkayClicked = false;
        }

        #endregion

        #region DependencyProperties




        /// <summary>
        /// RcdPath holds a folder for guidance export but a zip file path when PointLabelExport is
        /// set; okCommandCanExecute checks each form differently.
        /// </summary>
        public static readonly DependencyProperty RcdPathProperty =
            DependencyProperty.Register("RcdPath", typeof(string), typeof(WindowExportCurve),
            new PropertyMetadata(string.Empty)); // Path where RCD will be saved


        public static readonly DependencyProperty PointLabelsProperty =
            DependencyProperty.Register("PointLabels", typeof(List<PointLabel>), typeof(WindowExportCurve),
            new PropertyMetadata(null)); // Point Labels to export as flags

        /// <summary>
        /// Switches the path dialog and the OK-enable rules between zip and folder export.
        /// ExportCurves itself decides whether to write flags from the PointLabels count, not from
        /// this flag.
        /// </summary>
        public static readonly DependencyProperty PointLabelExportProperty =
            DependencyProperty.Register("PointLabelExport", typeof(bool), typeof(WindowExportCurve),
            new PropertyMetadata(false)); // Export Point Labels instead of Curve/Line

        /// <summary>
        /// The default stands until a constructor receives a non-blank value.
        /// </summary>
        public static readonly DependencyProperty ClientProperty =
            DependencyProperty.Register("Client", typeof(string), typeof(WindowExportCurve),
            new PropertyMetadata("Default Client")); // Client

        public static readonly DependencyProperty FarmProperty =
            DependencyProperty.Register("Farm", typeof(string), typeof(WindowExportCurve),
            new PropertyMetadata("Default Farm")); // Farm

        public static readonly DependencyProperty FieldProperty =
            DependencyProperty.Register("Field", typeof(string), typeof(WindowExportCurve),
            new PropertyMetadata("Default Field")); // Field

        /// <summary>
        /// The selected target type passed to ExportCurves. When it differs from the paths' current
        /// type, changeCurveType tries to convert the paths.
        /// </summary>
        public static readonly DependencyProperty CurveTypeProperty =
            DependencyProperty.Register("CurveType", typeof(string), typeof(WindowExportCurve),
            new FrameworkPropertyMetadata(string.Empty)); // Path type

        /// <summary>
        /// Set true only after ExportCurves returns without throwing, just before the window
        /// closes.
        /// </summary>
        public static readonly DependencyProperty IsOkayClickedProperty =
            DependencyProperty.Register("IsOkayClicked", typeof(bool), typeof(WindowExportCurve),
            new PropertyMetadata(false)); // Set once the export has completed

        /// <summary>
        /// Filled by WindowExportCurveEx with either the caller's list or all six names, and also
        /// passed to ExportCurves as the valid types.
        /// </summary>
        public static readonly DependencyProperty CurveTypesProperty =
            DependencyProperty.Register("CurveTypes", typeof(List<string>), typeof(WindowExportCurve),
            new PropertyMetadata(null)); // types of path export to

        public static readonly DependencyProperty CanChangeCurveTypeProperty =
            DependencyProperty.Register("CanChangeCurveType", typeof(bool), typeof(WindowExportCurve),
            new PropertyMetadata(false)); // enables the dropdown box for selecting path export type

        /// <summary>
        /// Choices for SystemType. ExportCurves handles exactly these three values and builds a
        /// different factory for each.
        /// </summary>
        public static readonly DependencyProperty SystemTypesProperty =
            DependencyProperty.Register("SystemTypes", typeof(List<SystemType>), typeof(WindowExportCurve),
            new PropertyMetadata(new List<SystemType>() { SystemType.GS2_1800, SystemType.GS2_2600, SystemType.GS3_2630 })); //  List of system types

        /// <summary>
        /// Defaults to GS3_2630, whose factory is rooted directly at the output folder.
        /// </summary>
        public static readonly DependencyProperty SystemTypeProperty =
            DependencyProperty.Register("SystemType", typeof(SystemType), typeof(WindowExportCurve),
            new PropertyMetadata(SystemType.GS3_2630)); // Hold the currently selected system type

        /// <summary>
        /// Names the profile in the setup stream and, for GS2_1800 only, a subfolder under the
        /// output folder. It is required only for guidance export.
        /// </summary>
        public static readonly DependencyProperty ProfileProperty =
            DependencyProperty.Register("Profile", typeof(string), typeof(WindowExportCurve),
            new PropertyMetadata("Default_Profile")); // The profile you are exporting to

        /// <summary>
        /// Plain property passed to the factory creators in ExportCurves.
        /// </summary>
        public Guid HostId { get; set; }

        #endregion

        #region Properties
        //getter, setter - rcdPath property, which can be obtained from or written to the variable "rcdPath"
        public string RcdPath
        {
            get { return (string)GetValue(RcdPathProperty); }
            set { SetValue(RcdPathProperty, value); }
        }


        /// <summary>
        /// Holds the list reference the caller passed in; ExportCurves cuts each Label to 20
        /// characters in place.
        /// </summary>
        public List<PointLabel> PointLabels
        {
            get { return (List<PointLabel>)GetValue(PointLabelsProperty); }
            set { SetValue(PointLabelsProperty, value); }
        }

        public bool PointLabelExport
        {
            get { return (bool)GetValue(PointLabelExportProperty); }
            set { SetValue(PointLabelExportProperty, value); }
        }


        //getter, setter - Client property, which can be obtained from or written to the variable "Client"
        public string Client
        {
            get { return (string)GetValue(ClientProperty); }
            set { SetValue(ClientProperty, value); }
        }

        //getter, setter - Farm property, which can be obtained from or written to the variable "Farm"
        public string Farm
        {
            get { return (string)GetValue(FarmProperty); }
            set { SetValue(FarmProperty, value); }
        }

        //getter, setter - Field property, which can be obtained from or written to the variable "Field"
        public string Field
        {
            get { return (string)GetValue(FieldProperty); }
            set { SetValue(FieldProperty, value); }
        }

        //getter, setter - CurveType property, which can be obtained from or written to the variable "CurveType"
        public string CurveType
        {
            get { return (string)GetValue(CurveTypeProperty); }
            set { SetValue(CurveTypeProperty, value); }
        }

        //getter, setter - IsOkayClicked property, which can be obtained from or written to the variable "IsOkayClicked"
        public bool IsOkayClicked
        {
            get { return (bool)GetValue(IsOkayClickedProperty); }
            set { SetValue(IsOkayClickedProperty, value); }
        }

        //getter, setter - CurveTypes property, which can be obtained from or written to the variable "CurveTypes"
        public List<string> CurveTypes
        {
            get { return (List<string>)GetValue(CurveTypesProperty); }
            set { SetValue(CurveTypesProperty, value); }
        }

        //getter, setter - CanChangeCurveType property, which can be obtained from or written to the variable "CanChangeCurveType"
        public bool CanChangeCurveType
        {
            get { return (bool)GetValue(CanChangeCurveTypeProperty); }
            set { SetValue(CanChangeCurveTypeProperty, value); }
        }

        //getter, setter - Paths property, which can be obtained from or written to the variable "Paths"
        public List<IGuidancePath> Paths { get; set; }

        //getter, setter - SystemTypes property, which can be obtained from or written to the variable "SystemTypes"
        public List<SystemType> SystemTypes
        {
            get { return (List<SystemType>)GetValue(SystemTypesProperty); }
            set { SetValue(SystemTypesProperty, value); }
        }

        //getter, setter - SystemType property, which can be obtained from or written to the variable "SystemType"
        public SystemType SystemType
        {
            get { return (SystemType)GetValue(SystemTypeProperty); }
            set { SetValue(SystemTypeProperty, value); }
        }

        //getter, setter - Profile property, which can be obtained from or written to the variable "Profile"
        public string Profile
        {
            get { return (string)GetValue(ProfileProperty); }
            set { SetValue(ProfileProperty, value); }
        }
        #endregion

        #region Button Commands
        // Open file dialog and set RcdPath text box text.
        private void buttonSelectRcdPath_Click(object sender, RoutedEventArgs e)
        {
            // Label export writes a single zip, so a save-file dialog with an overwrite prompt is
            // shown; guidance export writes into a folder instead.
            if (PointLabelExport)
            {
                string filename = "Flags.zip";
                // Open file dialog
                Microsoft.Win32.SaveFileDialog saveDlg = new Microsoft.Win32.SaveFileDialog()
                {
                    FileName = filename, // Default file name
                    Filter = "Zip files (*.zip)|*.zip", // Filter files by extension
                    AddExtension = true,
                    FilterIndex = 1,
                    RestoreDirectory = true,
                    OverwritePrompt = true
                };
                // Show dialog box and process results
                bool? result = saveDlg.ShowDialog();
                // A cancelled dialog returns false or null and leaves RcdPath unchanged.
                if (result == true)
                {
                    // Set file path
                    RcdPath = saveDlg.FileName;
                }
            }
            else
            {
                // Folder picker for guidance export. The chosen folder must still exist when OK is
                // evaluated.
                VistaFolderBrowserDialog dlg = new VistaFolderBrowserDialog();

                // Show dialog box and process results
                bool? result = dlg.ShowDialog();
                if (result == true)
                {
                    RcdPath = dlg.SelectedPath;
                }
            } 
        }

        // close window handler Window
        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            // Closing this way leaves IsOkayClicked false.
            Close();
        }

        /// <summary>
        /// Trims the text fields before export. The returned task is not awaited, so this handler
        /// returns while exportCurvesAsync carries on by itself.
        /// </summary>
        private void okCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            exportCurvesAsync(RcdPath, HostId, SystemType, Client.Trim(), Farm.Trim(), Field.Trim(), Profile.Trim(), Paths, PointLabels, CurveType);
        }

        /// <summary>
        /// Flag export needs only a non-blank target path plus client, farm and field. Guidance
        /// export also needs an existing folder and a non-blank profile. WPF re-queries this as
        /// input changes, which enables or disables the OK command.
        /// </summary>
        private void okCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (PointLabelExport)
                e.CanExecute = !string.IsNullOrWhiteSpace(RcdPath) && !string.IsNullOrWhiteSpace(Client) && !string.IsNullOrWhiteSpace(Farm) && !string.IsNullOrWhiteSpace(Field);
            else
                e.CanExecute = Directory.Exists(RcdPath) && !string.IsNullOrWhiteSpace(Client) && !string.IsNullOrWhiteSpace(Farm) && !string.IsNullOrWhiteSpace(Field) && !string.IsNullOrWhiteSpace(Profile);
        }
        #endregion

        /// <summary>
        /// Runs on the UI thread around the worker: it shows the busy indicator, warns about long
        /// names, runs ExportCurves on the thread pool and closes the window only on success. Any
        /// exception is shown in a message box, and the window stays open for another try.
        /// </summary>
        private async Task exportCurvesAsync(
            string rcdPath,
            Guid hostId,
            SystemType systemType,
            string client,
            string farm,
            string field,
            string profile,
            List<IGuidancePath> paths,
            List<PointLabel> pointLabels,
            string curveType = "")
        {
            xctkBusyIndicator.IsBusy = true;

            try
            {
                // Dependency properties may be read only on the UI thread, so the list is captured
                // here before Task.Run.
                List<string> curveTypes = this.CurveTypes;

                // This only warns. For AB curves the actual cut to 20 characters happens in
                // createAbCurve through LimitLength(20).
                if (paths.Any(p => p.Name.Length > 20))
                    HelperCode.MessageBoxHelper.Show(_("The curve names longer than 20 characters will be trimmed."), _("Alert"));

                // ExportCurves does file and stream work, so it runs off the UI thread. Awaiting
                // resumes on the UI thread for the property set and Close.
                await Task.Run(() => 
                    ExportCurves(
                        rcdPath,
                        hostId,
                        systemType,
                        client,
                        farm,
                        field,
                        profile,
                        paths,
                        pointLabels,
                        curveTypes,
                        curveType));

                // Reached only when the export finished without throwing.
                IsOkayClicked = true;
                Close();
            }
            catch (DirectoryNotFoundException de)
            {
                // Telemetry
                Telemetry.TrackException(de);

                // Caught before the general handler because DirectoryNotFoundException is an
                // IOException and would otherwise land there.
                HelperCode.MessageBoxHelper.Show("Failed to create file. This can occur when the file path is too long (over 260 characters). Change your directory path to be shorter and try again." + Environment.NewLine + "If it keeps happening, please send us a report (Help > Send Feedback...)" + Environment.NewLine + "Detail: " + de.Message);
            }
            catch (Exception ex)
            {
                // Range errors from path validation and I/O errors are tagged as expected in
                // telemetry; anything else is reported as unexpected.
                bool isExpected = ex is ArgumentOutOfRangeException || ex is IOException;
                Telemetry.TrackException(ex, isExpected);
                HelperCode.MessageBoxHelper.Show(ex.Message);
            }
            finally
            {
                // Toggle busy indicator status.
                xctkBusyIndicator.IsBusy = false;
            }
        }

        /// <summary>
        /// Synchronous export core, public and static so that it can run without a window. The
        /// steps run in order: convert the paths, pick a factory from the system type, export the
        /// setup stream, write flags if any labels exist, then write one guidance stream chosen by
        /// the first path's type. Both flags and paths can be written in one call.
        /// </summary>
        public static void ExportCurves(
            string rcdPath,
            Guid hostId,
            SystemType systemType,
            string client,
            string farm,
            string field,
            string profile,
            List<IGuidancePath> paths,
            List<PointLabel> pointLabels,
            IEnumerable<string> validCurveTypes,
            string curveType = "")
        {
            // Telemetry
            Telemetry.TrackFeature();

            // The caller's path is kept as the zip target, because rcdPath is redirected to a
            // temporary folder for flag export.
            string zipPath = rcdPath;
            // Conversion may return a new list, so its result replaces paths.
            if (paths.Count > 0)
                paths = changeCurveType(paths, curveType, validCurveTypes);

            if (pointLabels?.Count > 0)
            {
                // Flags are built in a fresh RCD folder under the temp path. The folder is deleted
                // and recreated first so that an earlier export's files do not end up in the zip.
                rcdPath = Path.Combine(GlobalProperties.TempPath, "RCD");

                if (Directory.Exists(rcdPath))
                    Directory.Delete(rcdPath, true);

                Directory.CreateDirectory(rcdPath);
            }

            //create factory
            RcdModelFactory factory = null;
            // GS2_1800 nests its output in a GS2_1800 folder per profile, while the other two
            // systems write at the root. Any other SystemType leaves factory null.
            switch (systemType)
            {
                case SystemType.GS2_1800: factory = RcdHelpers.CreatGS2ModelFactory(Path.Combine(rcdPath, @"GS2_1800", profile), hostId); break;
                case SystemType.GS2_2600: factory = RcdHelpers.CreatGS2ModelFactory(rcdPath, hostId); break;
                case SystemType.GS3_2630: factory = RcdHelpers.CreatGS3ModelFactory(rcdPath, hostId); break;
            }

            // Stops before any stream is opened when the system type matched no case.
            if (factory == null)
                throw new Exception("The model factory cannot be null!");

            //get stream
            using (var setupStream = RcdHelpers.GetSetupStream(factory, client, farm, field, profile))
            {
                //export stream
                setupStream.Export();
            
                // Flag export: each label becomes a named flag at its Location, with X read as
                // longitude and Y as latitude.
                if (pointLabels?.Count > 0)
                {
                    //create flags from point labels
                    List<Tuple<IFlag, System.Windows.Point>> flags = new List<Tuple<IFlag, System.Windows.Point>>();
                    foreach (PointLabel pointLabel in pointLabels)
                    {
                        // Cuts labels to 20 characters; for example, a 25-character label keeps
                        // its first 20. This changes the caller's PointLabel objects.
                        pointLabel.Label = pointLabel.Label.Length > 20 ? pointLabel.Label.Substring(0, 20) : pointLabel.Label;

                        flags.Add(new Tuple<IFlag, System.Windows.Point>(
                            factory.CreateFlag(pointLabel.Label),
                            pointLabel.Location));
                    }

                    //create flags
                    using (IFieldFlagStream fieldFlagStream = factory.CreateFieldFlagStream(setupStream.Setup.Fields.FirstOrDefault(), flags.Select(f => f.Item1).ToList()))
                    {
                        // One session layer per flag, each placed in the setup's first field with
                        // a bounding rectangle that collapses to the flag's single point, because
                        // minimum equals maximum.
                        foreach (Tuple<IFlag, System.Windows.Point> flag in flags)
                        {
                            //create mbr
                            IMBR mbr = factory.CreateMBR(
                                "arcdeg", "arcdeg",
                                flag.Item2.Y, flag.Item2.Y, // lat
                                flag.Item2.X, flag.Item2.X);// lon

                            //create flag session layer
                            IFlagSessionLayer flagSessionLayer = factory.CreateFlagSessionLayer(setupStream.Setup.Fields.FirstOrDefault().ID, mbr);

                            //create named flag
                            flagSessionLayer.NamedFlag = flag.Item1;

                            //create shape layer
                            DefShapeLayerBase layer = new DefPointShapeLayer(UnitSystemManager.Instance.UnitOfMeasures["arcdeg"], UnitSystemManager.Instance.UnitOfMeasures["arcdeg"]);
                            // The point shape is in degrees, at the same longitude and latitude as
                            // the rectangle.
                            layer.NewShape().NewPart().NewPoint().SetXY(flag.Item2.X, flag.Item2.Y);

                            //update spatial item value shape layer
                            flagSessionLayer.ShapeLayer = layer;

                            //add flag session layer to field flag stream
                            fieldFlagStream.FlagSessionLayers.Add(flagSessionLayer);
                        }

                        //export stream
                        fieldFlagStream.Export();
                    }

                    //create zip file with Flags
                    using (ZipFile zip = new ZipFile())
                    {
                        // Zips everything the factory wrote under the temp folder, including the
                        // setup and the flags, to the path the user chose.
                        zip.AddDirectory(rcdPath);
                        zip.Save(zipPath);
                    }
                }
                

                // Only paths[0] selects the branch. The AB line and SWM branches export just that
                // first object, while the curve branches export the whole list.
                if (paths?.Count > 0)
                {
                    switch (paths[0])
                    {

                        // Exports the first AB line only; any further paths in the list are not
                        // written.
                        case ABLine abLine:
                            using (IFieldImportExportStream fieldAbLineStream = createABLine(factory, setupStream.Setup.Fields[0], abLine))
                            {
                                fieldAbLineStream.Export();
                            }
                            break;
                        case AdaptiveCurveSet adaptiveCurveSet:
                            {
                                // Points are added first so that no curve gap exceeds 10 m.
                                // normalizePaths edits the sets in place.
                                var normalizedPaths = normalizePaths(paths);
                                // All-in-one is taken from the requested curveType, not from the
                                // paths, and merges every set into one curved track line.
                                var newCurveTypeAllInOne = (curveType == CURVE_ADAPTIVECURVE_ALL);

                                using (IFieldImportExportStream curvedTrackStream = createCurvedTrackLineStream(factory, setupStream.Setup.Fields[0], normalizedPaths.Select(p => p as AdaptiveCurveSet).ToList(), newCurveTypeAllInOne))
                                {
                                    curvedTrackStream.Export();
                                }
                            }
                            break;
                        case ABCurveSet abCurveSet:
                            // AB curve sets get extra points the same way before each one becomes
                            // an IABCurve in a single stream.
                            var abCurveSets = normalizePaths(paths).Select(c => c as ABCurveSet).ToList();
                            using (var abCurvesStream = createAbCurves(factory, setupStream.Setup.Fields[0], abCurveSets))
                            {
                                abCurvesStream.Export();
                            }
                            break;
                        case SwmCurveSet swmCurveSet:
                            // An SWM set carries its tracks inside it, so only the first object is
                            // exported.
                            using (ISurfaceWaterManagementStream swmTracksStream = SwmTracks.CreateSwmTrack(factory, setupStream.Setup.Fields[0], swmCurveSet))
                            {
                                swmTracksStream.Export();
                            }
                            break;
                        default:
                            // Any other guidance-path type stops the export with an exception,
                            // after the setup stream and any flags were already written.
                            throw new Exception($"We cannot handle a path with type of {paths[0].GetType()?.ToString()}");
                    }
                }
            }
        }

        /// <summary>
        /// Converts paths to the chosen line type and returns the new list, or the input list when
        /// no conversion applies. Ditch/levee swaps rename the first track in place. SWM to curve
        /// flattens every track. Adaptive or AB curve converts through their centre curves. Keeping
        /// any other type returns the input list. Other combinations log telemetry, show a message
        /// and export the original type unchanged.
        /// </summary>
        private static List<IGuidancePath> changeCurveType(List<IGuidancePath> paths, string newCurveType, IEnumerable<string> validCurveTypes)
        {
            // get the current curve type
            string oldCurveType = calcCurrentCurveType(paths, validCurveTypes);

            // if we are going between the two ditchTracks types
            if (oldCurveType == CURVE_DITCHTRACKS && newCurveType == CURVE_LEVEETRACKS)
            {
                ((SwmCurveSet)paths[0]).EicObjectType = CURVE_LEVEETRACKS;
                // Renames the first track set in place to the bracketed type name, for example
                // [Levee Tracks]; the same object is returned in the same list.
                paths[0].Name = $"[{CURVE_LEVEETRACKS}]";
            }
            else if (oldCurveType == CURVE_LEVEETRACKS && newCurveType == CURVE_DITCHTRACKS)
            {
                ((SwmCurveSet)paths[0]).EicObjectType = CURVE_DITCHTRACKS;
                // Mirror of the levee rename: the same object becomes a ditch-track set named
                // [Ditch Tracks].
                paths[0].Name = $"[{CURVE_DITCHTRACKS}]";
            }
            else if ((oldCurveType == CURVE_LEVEETRACKS || oldCurveType == CURVE_DITCHTRACKS)  // if the track is a ditchTrack or leveeTrack...
                && (newCurveType == CURVE_ADAPTIVECURVE || newCurveType == CURVE_ADAPTIVECURVE_ALL || newCurveType == CURVE_ABCURVE))
            {
                // set our ditch or levee track to a adaptive or ab curve
                var convertedPath = new List<Tuple<string, List<XYZPoint>>>();
                // Flattens every track from every SWM set into a named point list; for example,
                // two sets of three tracks give six entries.
                foreach (var path in paths)
                    foreach (Track track in (path as SwmCurveSet).Tracks)
                        convertedPath.Add(Tuple.Create(track.Name, track.Path));

                List<IGuidancePath> guidancePaths = new List<IGuidancePath>();
                // Both adaptive forms build the same sets; the all-in-one choice only changes how
                // ExportCurves writes them.
                if (newCurveType == CURVE_ADAPTIVECURVE || newCurveType == CURVE_ADAPTIVECURVE_ALL)
                    guidancePaths.AddRange(CreatePathFromPoints.CreateAdaptiveCurveSet(paths[0].Client, paths[0].Farm, paths[0].Field, convertedPath));
                else
                    guidancePaths.AddRange(CreatePathFromPoints.CreateABCurveSet(paths[0].Client, paths[0].Farm, paths[0].Field, convertedPath));

                // The new list replaces the input. Client, farm and field come from the first
                // input path only.
                paths = guidancePaths;
            }
            else if (oldCurveType == CURVE_ADAPTIVECURVE || oldCurveType == CURVE_ADAPTIVECURVE_ALL || oldCurveType == CURVE_ABCURVE)
            {
                // Requests for the same type also pass through here, so an adaptive or AB curve
                // export always rebuilds its sets from their curves. A request for AB Line matches
                // none of the inner branches and leaves paths unchanged without a message.
                var convertedPath = new List<Tuple<string, List<XYZPoint>>>();
                foreach (var path in paths)
                {
                    if (oldCurveType == CURVE_ADAPTIVECURVE || oldCurveType == CURVE_ADAPTIVECURVE_ALL)
                    {
                        // Adaptive sets contribute their Curve with the set's name.
                        var p = path as AdaptiveCurveSet;
                        convertedPath.Add(Tuple.Create(p.Name, p.Curve));
                    }
                    else
                    {
                        // AB curve sets contribute only their CenterCurve.
                        var c = path as ABCurveSet;
                        convertedPath.Add(Tuple.Create(c.Name, c.CenterCurve));
                    }                   
                }

                // SWM targets collect all the curves into one track set named by the target type.
                // Curve targets rebuild from the first path's client, farm and field.
                if (newCurveType == CURVE_LEVEETRACKS || newCurveType == CURVE_DITCHTRACKS)
                    paths = new List<IGuidancePath>() { CreatePathFromPoints.CreateSwmTrack(paths[0].Client, paths[0].Farm, paths[0].Field, convertedPath, newCurveType) };
                else if (newCurveType == CURVE_ADAPTIVECURVE || newCurveType == CURVE_ADAPTIVECURVE_ALL)
                    paths = CreatePathFromPoints.CreateAdaptiveCurveSet(paths[0].Client, paths[0].Farm, paths[0].Field, convertedPath).ToList();
                else if (newCurveType == CURVE_ABCURVE)
                    paths = CreatePathFromPoints.CreateABCurveSet(paths[0].Client, paths[0].Farm, paths[0].Field, convertedPath).ToList();
            }
            else if (oldCurveType != newCurveType) // if we cannot get there, throw warning to user
            {
                // Telemetry
                Telemetry.TrackEvent("Unable to change line type.", new string[]
                {
                    "oldType", oldCurveType,
                    "newType", newCurveType,
                    "paths", JsonConvert.SerializeObject(paths)
                });

                // The message is shown, not thrown: the caller's paths are returned and exported
                // in their original type.
                HelperCode.MessageBoxHelper.Show(_("Sorry, I am not yet smart enough to make that change."));
            }

            return paths;
        }

        /// <summary>
        /// Builds a field stream that holds exactly one AB line. The line comes from the path's A
        /// and B points, heading, shifts and tram attributes, with a spherical spatial projection.
        /// </summary>
        private static IFieldImportExportStream createABLine(RcdModelFactory factory, IField field, ABLine abGuidancePath)
        {
            string name = abGuidancePath.Name;
            XYZPoint aPoint = abGuidancePath.APoint;
            XYZPoint bPoint = abGuidancePath.BPoint;
            double heading = abGuidancePath.Heading;
            double eastShift = abGuidancePath.EastShiftComponent;
            double northShift = abGuidancePath.NorthShiftComponent;

            var fieldImportStream = factory.CreateFieldImportExportStream(field);

            var startPoint = factory.CreateAPoint(aPoint.X, aPoint.Y);
            var endPoint = factory.CreateBPoint(bPoint.X, bPoint.Y);

            List<IABLine> abLines = new List<IABLine>();

            // The heading in degrees and the shifts in centimetres are wrapped as variable
            // numbers, under numeric codes passed straight to RcdHelpers.
            var variableHeading = RcdHelpers.CreateVariableNum(3, "arcdeg", heading);
            var variableEastShift = RcdHelpers.CreateVariableNum(127, "cm", eastShift);
            var variableNorthShift = RcdHelpers.CreateVariableNum(128, "cm", northShift);

            var definedTypeVal = RcdHelpers.CreateDefinedTypeVal(1005, 5017);
            var abLine = factory.CreateABLine(name, startPoint, endPoint, definedTypeVal, variableHeading, variableEastShift, variableNorthShift);

            var evs = RcdHelpers.CreateVariableNum(74, "cm", 10);
            abLine.SpatialProjection = factory.CreateABLineSpatialProjection(evs, ProjectionType.Spherical);
            abLine.TramLineAttribute = factory.CreateTramLineAttribute(abGuidancePath.TramLineAttribute.TramOffset, abGuidancePath.TramLineAttribute.TramSpacing);
            
            abLines.Add(abLine);

            // The stream's AB line list is replaced, not added to.
            fieldImportStream.ABLines = abLines;

            return fieldImportStream;
        }

        /// <summary>
        /// Writes either one curved track line for all the sets (all-in-one) or one per set, added
        /// in list order to the same stream.
        /// </summary>
        private static IFieldImportExportStream createCurvedTrackLineStream(RcdModelFactory factory, IField field, List<AdaptiveCurveSet> adaptiveCurveSets, bool createAsSingleTrack = false)
        {
            var fieldImportStream = factory.CreateFieldImportExportStream(field);

            if (createAsSingleTrack)
            {
                var curvedTrackLine = createCurvedTrackLine(factory, adaptiveCurveSets);
                fieldImportStream.CurvedTrackLines.Add(curvedTrackLine);
            }
            else
            {
                foreach (AdaptiveCurveSet adaptiveCurveSet in adaptiveCurveSets)
                {
                    var curvedTrackLine = createCurvedTrackLine(factory, adaptiveCurveSet);
                    fieldImportStream.CurvedTrackLines.Add(curvedTrackLine);
                }
            }

            return fieldImportStream;
        }

        /// <summary>
        /// Merged form: the bounding rectangle spans every curve, while the reference point, name
        /// and signal type come from the first set only.
        /// </summary>
        private static ICurvedTrackLine createCurvedTrackLine(RcdModelFactory factory, List<AdaptiveCurveSet> adaptiveCurveSets)
        {
            // mimic the way 4640 does this...
            // first, calculate mbr
            var mbr = RcdHelpers.GetMinimumBoundingRectangle(factory, adaptiveCurveSets.Select(s => s.Curve).ToList());

            // hope that all adaptiveCurveSets have the same east shift and north shift values...
            var eastShift = RcdHelpers.CreateVariableNum(127, "cm", adaptiveCurveSets[0].EastShiftComponent);   // East Guidance Shift (L1) in cm
            var northShift = RcdHelpers.CreateVariableNum(128, "cm", adaptiveCurveSets[0].NorthShiftComponent); // North Guidance Shift (L2) in cm

            // create the curved track
            var curvedTrackLine = factory.CreateCurvedTrackLine(mbr, factory.CreateSpatialPoint(adaptiveCurveSets[0].RefPoint.X, adaptiveCurveSets[0].RefPoint.Y), eastShift, northShift, adaptiveCurveSets[0].Name);

            // calc slope etc.
            setMultiCurvedTrackLineValues(curvedTrackLine, adaptiveCurveSets.Select(s => s.Curve).ToList());

            // at this time, these are not actually setup in the RCD...they default to "All"
            curvedTrackLine.SignalType = RcdHelpers.CreateDefinedTypeVal("dtSignalType", adaptiveCurveSets[0].SignalType);

            return curvedTrackLine;
        }

        /// <summary>
        /// Per-set form: the bounding rectangle, reference point, shifts, name and signal type all
        /// come from this one set.
        /// </summary>
        private static ICurvedTrackLine createCurvedTrackLine(RcdModelFactory factory, AdaptiveCurveSet adaptiveCurveSet)
        {
            // mimic the way 4640 does this...
            // first, calculate mbr
            var mbr = RcdHelpers.GetMinimumBoundingRectangle(factory, adaptiveCurveSet.Curve);

            var eastShift = RcdHelpers.CreateVariableNum(127, "cm", adaptiveCurveSet.EastShiftComponent);   // East Guidance Shift (L1) in cm
            var northShift = RcdHelpers.CreateVariableNum(128, "cm", adaptiveCurveSet.NorthShiftComponent); // North Guidance Shift (L2) in cm

            // create the curved track
            var curvedTrackLine = factory.CreateCurvedTrackLine(mbr, factory.CreateSpatialPoint(adaptiveCurveSet.RefPoint.X, adaptiveCurveSet.RefPoint.Y), eastShift, northShift, adaptiveCurveSet.Name);

            // calc slope etc.
            setCurvedTrackLineValues(curvedTrackLine, adaptiveCurveSet.Curve);

            // at this time, these are not actually setup in the RCD...they default to "All"
            curvedTrackLine.SignalType = RcdHelpers.CreateDefinedTypeVal("dtSignalType", adaptiveCurveSet.SignalType);

            return curvedTrackLine;
        }

        /// <summary>
        /// Writes the curve as polyline points offset from the track's reference point, using X for
        /// longitude and Y for latitude. The slope column marks the first point with 999.90002441
        /// and every later point with 1.0. For example, a waypoint at X 10.0002 with a reference
        /// longitude of 10.0 is stored as 0.0002.
        /// </summary>
        private static void setCurvedTrackLineValues(ICurvedTrackLine curvedTrackLine, List<XYZPoint> curve)
        {
            // this is a [1,2] polyline
            curvedTrackLine.GeometryType = GeometryType.Polyline;

            // create shape layer
            UnitOfMeasure arcDeg = UnitSystemManager.Instance.UnitOfMeasures["arcdeg"];

            curvedTrackLine.GeometryType = GeometryType.Polyline;

            DefLineShapeLayer layer = new DefLineShapeLayer(arcDeg, arcDeg);

            // establish the slope column
            curvedTrackLine.Slope = layer.AddSpatialValueDouble();



            // Declared outside the loop so that only the very first waypoint gets the start
            // marker.
            var first = true;
            foreach (var waypoint in curve)
            {
                // set the x,y
                layer.NewShape().NewPart().NewPoint().SetXY(waypoint.X - curvedTrackLine.RefPoint.Longitude.SourceValue, waypoint.Y - curvedTrackLine.RefPoint.Latitude.SourceValue);

                // set the slope to indicate first point (999.9) or all others (1).
                curvedTrackLine.Slope.Value = first ? 999.90002441 : 1.0;
                // Cleared after the first point, so every later waypoint gets 1.0.
                first = false;
            }

            // Assign shape layer to A Curve
            curvedTrackLine.ShapeLayer = layer;
        }

        /// <summary>
        /// Multi-curve form for the all-in-one track. The curves follow one another in one layer,
        /// and each curve's first point is written twice: first with the 999.90002441 start marker
        /// and again with 1.0. For example, two curves of three points give eight stored points.
        /// </summary>
        private static void setMultiCurvedTrackLineValues(ICurvedTrackLine curvedTrackLine, List<List<XYZPoint>> curves)
        {
            // this is a [1,2] polyline
            curvedTrackLine.GeometryType = GeometryType.Polyline;

            // create shape layer
            UnitOfMeasure arcDeg = UnitSystemManager.Instance.UnitOfMeasures["arcdeg"];

            curvedTrackLine.GeometryType = GeometryType.Polyline;

            DefLineShapeLayer layer = new DefLineShapeLayer(arcDeg, arcDeg);

            // establish the slope column
            curvedTrackLine.Slope = layer.AddSpatialValueDouble();

            foreach (var curve in curves)
            {

                // based on 4640 code:  
                // when building a path with multiple segments, for the second and successive segments,
                // the first point must be duplicated.  No idea why...It is as if the 4640 runtime was 
                // expecting this and so we must comply...
                var first = true;
                // The first flag resets for each curve, so every curve begins with its own start
                // marker.
                foreach (var waypoint in curve)
                {
                    // set the x,y
                    if (first)
                    {
                        layer.NewShape().NewPart().NewPoint().SetXY(waypoint.X - curvedTrackLine.RefPoint.Longitude.SourceValue, waypoint.Y - curvedTrackLine.RefPoint.Latitude.SourceValue);
                        curvedTrackLine.Slope.Value = 999.90002441;
                        // The second copy of the start point carries slope 1.0, the same value
                        // every non-start point has.
                        layer.NewShape().NewPart().NewPoint().SetXY(waypoint.X - curvedTrackLine.RefPoint.Longitude.SourceValue, waypoint.Y - curvedTrackLine.RefPoint.Latitude.SourceValue);
                        curvedTrackLine.Slope.Value = 1.0;

                        first = false;
                        continue;
                    }
                    else
                        layer.NewShape().NewPart().NewPoint().SetXY(waypoint.X - curvedTrackLine.RefPoint.Longitude.SourceValue, waypoint.Y - curvedTrackLine.RefPoint.Latitude.SourceValue);

                    // Each point after a curve's start is stored with slope 1.0.
                    curvedTrackLine.Slope.Value = 1.0;
                }
            }

            // Assign shape layer to A Curve
            curvedTrackLine.ShapeLayer = layer;
        }

        /// <summary>
        /// Builds one IABCurve per set, in list order, and assigns them as the stream's whole AB
        /// curve list.
        /// </summary>
        private static IFieldABCurveStream createAbCurves(RcdModelFactory factory, IField field, List<ABCurveSet> curveSet)
        {
            var fieldABCurveStream = factory.CreateFieldABCurveStream(field);

            var abCurves = new List<IABCurve>();
            foreach (var curve in curveSet)
            {
                abCurves.Add(createAbCurve(factory, curve));
            }

            fieldABCurveStream.ABCurves = abCurves;

            return fieldABCurveStream;
        }

        /// <summary>
        /// Builds an AB curve whose points are stored relative to the A point. Two placeholder
        /// points at (-999.9, -999.9) with slope 0 come first, then the centre curve with a 999.9
        /// start marker and 1.0 for the rest.
        /// </summary>
        private static IABCurve createAbCurve(RcdModelFactory factory, ABCurveSet curveSet)
        {
            var aPoint = curveSet.APoint;
            var bPoint = curveSet.BPoint;
            var eastShift = curveSet.EastShiftComponent;
            var northShift = curveSet.NorthShiftComponent;

            var startPoint = factory.CreateSpatialPoint(aPoint.X, aPoint.Y);
            var endPoint = factory.CreateSpatialPoint(bPoint.X, bPoint.Y);

            var mbr = RcdHelpers.GetMinimumBoundingRectangle(factory, curveSet.CenterCurve);
            var heading = RcdHelpers.CreateVariableNum(73, "arcdeg", curveSet.Heading);    // Heading of center line, "arcdeg" is an enum
            var east = RcdHelpers.CreateVariableNum(127, "cm", eastShift);   // East Guidance Shift (L1) in cm
            var north = RcdHelpers.CreateVariableNum(128, "cm", northShift); // North Guidance Shift (L2) in cm

            // The name is trimmed and cut to 20 characters here, matching the warning shown before
            // export.
            var abCurve = factory.CreateABCurve(curveSet.Name.Trim().LimitLength(20), startPoint, endPoint, mbr, heading, east, north);
            abCurve.SignalType = RcdHelpers.CreateDefinedTypeVal("dtSignalType", curveSet.SignalType);
            abCurve.GeometryType = GeometryType.Polyline;
            // The segment count is the number of points minus one; for example, a centre curve of
            // 12 points gives 11. Only centre-curve points count, not the placeholders.
            abCurve.NumberOfSegments = curveSet.CenterCurve.Count - 1;

            // create shape layer
            UnitOfMeasure arcDeg = UnitSystemManager.Instance.UnitOfMeasures["arcdeg"];

            DefShapeLayerBase layer = new DefPointShapeLayer(arcDeg, arcDeg);

            // establish the slope column
            abCurve.Slope = layer.AddSpatialValueDouble();

            // based on 4640 code:  
            // when building a path with multiple segments, for the second and successive segments,
            // the first point must be duplicated.  No idea why...It is as if the 4640 runtime was 
            // expecting this and so we must comply...
            createPointsForAbCurve(abCurve, layer, aPoint, new List<XYZPoint>() { new XYZPoint(-999.9, -999.9) });
            createPointsForAbCurve(abCurve, layer, aPoint, new List<XYZPoint>() { new XYZPoint(-999.9, -999.9) });
            // Centre-curve points follow the placeholders. For example, a point equal to the A
            // point is stored as (0, 0).
            createPointsForAbCurve(abCurve, layer, aPoint, curveSet.CenterCurve);

            // Assign shape layer to A Curve
            abCurve.ShapeLayer = layer;

            // Tram attributes are optional here; without them the curve carries none.
            if (curveSet.TramLineAttribute != null)
                abCurve.TramLineAttribute = factory.CreateTramLineAttribute(curveSet.TramLineAttribute.TramOffset, curveSet.TramLineAttribute.TramSpacing);

            return abCurve;
        }

        /// <summary>
        /// Null, empty or placeholder input writes one point at (-999.9, -999.9) with slope 0 and
        /// returns. Otherwise every point is written as an offset from aPoint.
        /// </summary>
        private static void createPointsForAbCurve(IABCurve abCurve, DefShapeLayerBase layer, XYZPoint aPoint, List<XYZPoint> path)
        {
            if (path == null || path.Count == 0 || (path[0].X == -999.9 && path[0].Y == -999.9))
            {
                layer.NewShape().NewPart().NewPoint().SetXY(-999.9, -999.9);
                abCurve.Slope.Value = 0.0;
                return;
            }

            for (int i = 0; i < path.Count; i++)
            {
                layer.NewShape().NewPart().NewPoint().SetXY(path[i].X - aPoint.X, path[i].Y - aPoint.Y);
                // The first real point is marked 999.9 and the rest 1.0.
                abCurve.Slope.Value = i == 0 ? 999.9 : 1.0;
            }
        }

        /// <summary>
        /// Returns a new list in the same order. The curve sets inside are the same objects,
        /// updated in place by normalizePath.
        /// </summary>
        private static List<IGuidancePath> normalizePaths(List<IGuidancePath> paths)
        {
            var normalizedPaths = new List<IGuidancePath>(paths.Count);
            foreach (var path in paths)
            {
                normalizedPaths.Add(normalizePath(path));
            }
            return normalizedPaths;
        }

        /// <summary>
        /// Adds points to the centre curve of an AB curve set or to the curve of an adaptive set.
        /// Any other path type is returned untouched.
        /// </summary>
        private static IGuidancePath normalizePath(IGuidancePath path)
        {
            if (path is ABCurveSet)
            {
                (path as ABCurveSet).CenterCurve = normalizePath((path as ABCurveSet).CenterCurve);
                return path as ABCurveSet;
            }

            if (path is AdaptiveCurveSet)
            {
                (path as AdaptiveCurveSet).Curve = normalizePath((path as AdaptiveCurveSet).Curve);
                return path as AdaptiveCurveSet;
            }

            return path;
        }

        /// <summary>
        /// Inserts points along each segment longer than 10 m. It steps 5 m along the haversine
        /// bearing from the last inserted point and interpolates Z. For example, a 23 m segment
        /// gets new points at 5, 10 and 15 m and keeps an 8 m final gap. Segments of 10 m or less
        /// are left as they are, and every original point is kept.
        /// </summary>
        private static List<XYZPoint> normalizePath(List<XYZPoint> path)
        {
            var maxPointSpacing = 5.0;      // 5 meters, could make this default larger
            var normalizedPath = new List<XYZPoint>();

            XYZPoint fromPoint;
            var toPoint = new XYZPoint();
            // Each pass adds the segment's start point. The end point is added by the next pass
            // or, for the last segment, after the loop.
            for (var i = 0; i < path.Count - 1; i++)
            {
                fromPoint = path[i];
                toPoint = path[i + 1];

                normalizedPath.Add(fromPoint);

                var distance = SphericalCoordCalcs.HaversineDistance(fromPoint.X, fromPoint.Y, toPoint.X, toPoint.Y);
                // Stops once the remainder is at most twice the spacing. A segment that gets split
                // therefore always ends with a gap of more than 5 m and at most 10 m.
                while (distance > 2 * maxPointSpacing)
                {
                    var bearing = SphericalCoordCalcs.HaversineBearing(fromPoint.X, fromPoint.Y, toPoint.X, toPoint.Y);
                    var wayPoint = SphericalCoordCalcs.HaversineDestination(fromPoint.X, fromPoint.Y, bearing, maxPointSpacing);

                    // Z moves the same share of the remaining height change as 5 m is of the
                    // remaining distance. For example, 5 m of 23 m takes 5/23 of the Z difference,
                    // which keeps Z linear along the segment.
                    fromPoint = new XYZPoint(wayPoint.X, wayPoint.Y, fromPoint.Z + maxPointSpacing / distance * (toPoint.Z - fromPoint.Z));
                    normalizedPath.Add(fromPoint);

                    // The distance is measured again from the new point rather than reduced by 5
                    // m, so each step uses a fresh haversine distance and bearing.
                    distance = SphericalCoordCalcs.HaversineDistance(fromPoint.X, fromPoint.Y, toPoint.X, toPoint.Y);
                }
            }
            // Closes the path with the last original point.
            normalizedPath.Add(toPoint);

            return normalizedPath;

        }
    }
}
