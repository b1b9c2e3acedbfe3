/*
 * A WPF user control that shows a cloud of XYZ points on an embedded map, lets the user select,
 * delete or shift those points, and builds a raster surface from them. Points arrive through the
 * Points dependency property and are drawn by RedrawPoints as coloured circles, using a shuffled
 * sample of at most 500,000. The surfacing command first filters the boundary rings against the
 * points' convex hull and builds a SurfaceCreation. It then runs surface creation and smoothing on
 * worker threads and assigns the result to SurfaceRasterStore, whose change callback draws the
 * raster and hides the raw points. Progress goes out through ProgressChangedEvent: 0–90 for
 * creation, 90–100 for smoothing, then int.MaxValue when the run finishes. OriginalPoints is kept
 * beside Points so that IsChangesToOriginalPoints can drive the reset-to-original action.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using CommonLib;
using CommonLib.HelperCode;
using ControlGradeDesign.Windows;
using MapLib;
using MapperToolbar;
using Mapper;
using SurfaceLib.HelperCode;
using VectorStructures.Helpers;
using Shapes;
using Shapes2DHelper;
using VectorStructures;
using System.Windows.Shapes;

namespace ControlGradeDesign.UserControls
{
    public partial class PointSurfacer
    {
        /// <summary>
        /// Routed commands whose names match the deleteSelected, surfacePoints and inlineShift
        /// handler and CanExecute pairs further down.
        /// </summary>
        public static RoutedUICommand DeleteSelectedCommand = new RoutedUICommand("DeleteSelectedCommand", "DeleteSelectedCommand", typeof(PointSurfacer));
        public static RoutedUICommand SurfacePointsCommand = new RoutedUICommand("SurfacePointsCommand", "SurfacePointsCommand", typeof(PointSurfacer));
        public static RoutedUICommand InlineShiftCommand = new RoutedUICommand("InlineShiftCommand", "InlineShiftCommand", typeof(PointSurfacer));

        /// <summary>
        /// ImportSurfaceEventArgs carries the chosen Resolution to whoever imports the surface;
        /// progress arguments carry a percentage and a label.
        /// </summary>
        public delegate void ImportSurfaceEventHandler(object sender, ImportSurfaceEventArgs importSurfaceEventArgs);
        public delegate void ProgressChangedEventHandler(object sender, ProgressChangedEventArgs progress);

        /// <summary>
        /// Raised by the import button with SurfacePixelSize as the resolution.
        /// </summary>
        public event ImportSurfaceEventHandler ImportSurfaceEvent;
        /// <summary>
        /// Raised during surfacing on the UI thread; a percentage of int.MaxValue marks the end of
        /// a run.
        /// </summary>
        public event ProgressChangedEventHandler ProgressChangedEvent;
        public event EventHandler RequestCloseEvent;

        /// <summary>
        /// Filled only by a path-mode surfacing run, with one simplified polyline per distance
        /// group; a nearest-three run leaves it as it was.
        /// </summary>
        public List<List<Point>> Polylines { get; set; }

        #region Statics

        /// <summary>
        /// Has no change callback, so assigning new points does not redraw them; callers must call
        /// RedrawPoints afterwards.
        /// </summary>
        public static readonly DependencyProperty PointsProperty = DependencyProperty.Register(nameof(Points), typeof(PointsStore), typeof(PointSurfacer), new FrameworkPropertyMetadata(null));
        /// <summary>
        /// DrawingEnabled defaults to true; the command handlers clear it while they run, which
        /// also makes their CanExecute handlers report false.
        /// </summary>
        public static readonly DependencyProperty RatioOfPointsRenderedProperty = DependencyProperty.Register(nameof(RatioOfPointsRendered), typeof(float), typeof(PointSurfacer), new PropertyMetadata(1f)); public static readonly DependencyProperty DrawingEnabledProperty = DependencyProperty.Register(nameof(DrawingEnabled), typeof(bool), typeof(PointSurfacer), new PropertyMetadata(true));
        public static readonly DependencyProperty PointsSelectButtonsEnabledProperty = DependencyProperty.Register(nameof(PointsSelectButtonsEnabled), typeof(bool), typeof(PointSurfacer), new PropertyMetadata(false));
        public static readonly DependencyProperty SurfaceButtonVisibilityProperty = DependencyProperty.Register(nameof(SurfaceButtonVisibility), typeof(Visibility), typeof(PointSurfacer), new PropertyMetadata(Visibility.Collapsed));
        public static readonly DependencyProperty ShiftLinesSectionVisibilityProperty = DependencyProperty.Register(nameof(ShiftLinesSectionVisibility), typeof(Visibility), typeof(PointSurfacer), new PropertyMetadata(Visibility.Visible));
        /// <summary>
        /// Set only by UpdateUndoChangesToPointsVisibility, by comparing Points with
        /// OriginalPoints.
        /// </summary>
        public static readonly DependencyProperty IsChangesToOriginalPointsProperty = DependencyProperty.Register(nameof(IsChangesToOriginalPoints), typeof(bool), typeof(PointSurfacer), new PropertyMetadata(false));
        /// <summary>
        /// Default of 50 map units; used as the nearest-three search radius and, times five, as the
        /// concave hull parameter. RecalculateSearchRadiusAsync overwrites it.
        /// </summary>
        public static readonly DependencyProperty SearchRadiusProperty = DependencyProperty.Register(nameof(SearchRadius), typeof(double), typeof(PointSurfacer), new PropertyMetadata(50.0));
        /// <summary>
        /// In path mode, half of this value becomes the search radius and the extrapolation
        /// distance, and a quarter of it becomes the maximum segment length.
        /// </summary>
        public static readonly DependencyProperty PathWidthProperty = DependencyProperty.Register(nameof(PathWidth), typeof(double), typeof(PointSurfacer), new PropertyMetadata(10.0));
        /// <summary>
        /// The change callback clamps negative values to 0, and the surfacing handler then rejects
        /// 0, so a negative entry ends up refused.
        /// </summary>
        public static readonly DependencyProperty PathBreakDistanceProperty = DependencyProperty.Register(nameof(PathBreakDistance), typeof(double), typeof(PointSurfacer), new FrameworkPropertyMetadata(20.0, OnPathBreakDistancePropertyChanged));
        /// <summary>
        /// Distance passed to PolyLineUtils.ShiftLines; 0 means the shift command only clears the
        /// selection and redraws.
        /// </summary>
        public static readonly DependencyProperty InlineShiftProperty = DependencyProperty.Register(nameof(InlineShift), typeof(double), typeof(PointSurfacer), new PropertyMetadata(0.0));
        /// <summary>
        /// Assigning a store draws the surface; assigning null removes every raster layer, which is
        /// how a surface is discarded.
        /// </summary>
        public static readonly DependencyProperty SurfaceRasterStoreProperty = DependencyProperty.Register(nameof(SurfaceRasterStore), typeof(RasterStoreFast), typeof(PointSurfacer), new FrameworkPropertyMetadata(null, OnSurfaceRasterStorePropertyChanged));
        /// <summary>
        /// Derived from SurfaceRasterStore in surfaceRasterStoreChanged; reset to 0 when there is
        /// no surface.
        /// </summary>
        public static readonly DependencyProperty ImportCanvasWidthProperty = DependencyProperty.Register(nameof(ImportCanvasWidth), typeof(double), typeof(PointSurfacer), new PropertyMetadata(0.0));
        public static readonly DependencyProperty ImportCanvasHeightProperty = DependencyProperty.Register(nameof(ImportCanvasHeight), typeof(double), typeof(PointSurfacer), new PropertyMetadata(0.0));
        public static readonly DependencyProperty ImportAreaProperty = DependencyProperty.Register(nameof(ImportArea), typeof(double), typeof(PointSurfacer), new PropertyMetadata(0.0));
        /// <summary>
        /// Pushed to the raw points layer on change; the surface callback sets it to 0 while a
        /// surface is shown and back to 1 when it is removed.
        /// </summary>
        public static readonly DependencyProperty RawDataOpacityProperty = DependencyProperty.Register(nameof(RawDataOpacity), typeof(double), typeof(PointSurfacer), new FrameworkPropertyMetadata(1.0, OnRawDataOpacityPropertyChanged));
        public static readonly DependencyProperty SurfaceOpacityProperty = DependencyProperty.Register(nameof(SurfaceOpacity), typeof(double), typeof(PointSurfacer), new FrameworkPropertyMetadata(1.0, OnSurfaceOpacityPropertyChanged));
        /// <summary>
        /// Coerced to at least 0.1 before the change callback runs, and every change triggers a
        /// full RedrawPoints.
        /// </summary>
        public static readonly DependencyProperty PointDiameterProperty = DependencyProperty.Register(nameof(PointDiameter), typeof(double), typeof(PointSurfacer), new FrameworkPropertyMetadata(4.0, OnPointDiameterPropertyChanged, coerceDiameterProperty));
        /// <summary>
        /// Only Item1 is used, and it is copied into SurfacePixelSize when a surfacing run starts.
        /// </summary>
        public static readonly DependencyProperty SelectedPixelSizeProperty = DependencyProperty.Register(nameof(SelectedPixelSize), typeof(Tuple<double, string>), typeof(PointSurfacer), new FrameworkPropertyMetadata(Tuple.Create(2.0, "Good for most purposes"), OnSelectedPixelSizePropertyChanged));
        /// <summary>
        /// Resolution of the last surface built; the import event sends this value, so before any
        /// surfacing it is the default 2.0.
        /// </summary>
        public static readonly DependencyProperty SurfacePixelSizeProperty = DependencyProperty.Register(nameof(SurfacePixelSize), typeof(double), typeof(PointSurfacer), new PropertyMetadata(2.0));
        /// <summary>
        /// Pixel size options paired with a description; as a dependency property default, this one
        /// list object is the default for every PointSurfacer instance.
        /// </summary>
        public static readonly DependencyProperty SurfacingPixelSizeOptionsProperty = DependencyProperty.Register(nameof(SurfacingPixelSizeOptions), typeof(List<Tuple<double, string>>), typeof(PointSurfacer), new PropertyMetadata(
            new List<Tuple<double, string>>
            {
                Tuple.Create(0.125, "Mind. Blown."),
                Tuple.Create(0.25, "Overkill for most things"),
                Tuple.Create(0.5, "Precise terrain in small areas"),
                Tuple.Create(1.0, "Drain side slope work"),
                Tuple.Create(2.0, "Good for most purposes"),
                Tuple.Create(4.0, "For broad-acre drains work"),
                Tuple.Create(8.0, "For large scale contour bank/terrace designs"),
                Tuple.Create(16.0, "Large area topographical analysis work"),
                Tuple.Create(32.0, "Very large area topographical analysis work")
            }));
        /// <summary>
        /// -1 means no zone yet; RedrawPoints adopts the points' zone while the mapper's zone is
        /// negative. The callback pushes each new value to the mapper.
        /// </summary>
        public static readonly DependencyProperty UtmZoneProperty = DependencyProperty.Register(nameof(UtmZone), typeof(int), typeof(PointSurfacer), new FrameworkPropertyMetadata(-1, OnUtmZonePropertyChanged));
        public static readonly DependencyProperty UtmNsProperty = DependencyProperty.Register(nameof(UtmNs), typeof(string), typeof(PointSurfacer), new FrameworkPropertyMetadata("", OnUtmNsPropertyChanged));
        /// <summary>
        /// Each inner list is one boundary ring; a change redraws the boundary layer, and surfacing
        /// reads the rings to limit the nearest-three surface.
        /// </summary>
        public static readonly DependencyProperty BoundaryStoreProperty = DependencyProperty.Register(nameof(BoundaryStore), typeof(List<List<Point>>), typeof(PointSurfacer), new FrameworkPropertyMetadata(null, OnBoundaryStorePropertyChanged));
        public static readonly DependencyProperty BoundaryOpacityProperty = DependencyProperty.Register(nameof(BoundaryOpacity), typeof(double), typeof(PointSurfacer), new FrameworkPropertyMetadata(1.0, OnBoundaryOpacityPropertyChanged));
        #endregion
        /// <summary>
        /// Layer names used to address map layers; the surface name also becomes the raster's name
        /// and the SurfaceCreation layer prefix.
        /// </summary>
        private const string BOUNDARYLAYERNAME = "boundarylayer";
        private const string RAWPOINTSLAYERNAME = "rawpointslayer";
        private const string SELECTEDPOINTSLAYERNAME = "selectedpointslayer";
        private const string SURFACELAYERNAME = "Surface";
        /// <summary>
        /// Source for the running search radius calculation; each run replaces it, and Cancel or
        /// editing the radius value cancels it.
        /// </summary>
        private CancellationTokenSource _searchRadiusCalculationCancellationToken;
        private readonly double _standardPointRadius = 4.0;

        /// <summary>
        /// DataContext is set to the control itself so that XAML bindings resolve against its own
        /// dependency properties.
        /// </summary>
        public PointSurfacer()
        {
            this.InitializeComponent();
            this.mapper.OnMouseMoveEvent += mapper_OnMouseMoveEvent;
            this.mapper.OnMouseLeaveEvent += mapper_OnMouseLeaveEvent;
            this.mapper.SendDrawingLayersToBack();
            this.DataContext = this;
        }

        #region Event Handlers

        private void mapper_OnMouseMoveEvent(object sender, Mapper.MapControl.OnMouseMoveEventArgs e)
        {
        }

        private void mapper_OnMouseLeaveEvent(object sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// Maps each toolbar tool onto a mapper action; tools not listed are ignored.
        /// </summary>
        private void mappertoolbar_ToolClickedEvent(object sender, ToolClickEventArgs e)
        {
            switch (e.Tool)
            {
                case ToolTypes.Arrow:
                    mapper.TypeOfCursor = Mapper.HelperCode.MappingCursorType.Default;
                    break;

                case ToolTypes.Hand:
                    // Switching to a map cursor first turns off the points selection tool so that
                    // it does not stay active beside the pan cursor.
                    onMapperToolSelected();
                    mapper.TypeOfCursor = Mapper.HelperCode.MappingCursorType.Pan;
                    break;

                case ToolTypes.Expand:
                    mapper.ZoomToFullExtent(false);
                    break;

                case ToolTypes.Crosshairs:
                    mapper.ShowCrosshairs = !mapper.ShowCrosshairs;
                    break;

                case ToolTypes.FileCapture:
                    mapper.SaveGeoreferencedSnapShot("Snapshot");
                    break;

                case ToolTypes.GoogleEarth:
                    mapper.ExportKmz();
                    break;

                case ToolTypes.Rotate:
                    // Each click turns the map a further 90 degrees, added to the current rotation
                    // by AngleCalcs.AngleAdd.
                    mapper.MapRotation = AngleCalcs.AngleAdd(mapper.MapRotation, 90);
                    break;

                case ToolTypes.SelectPoints:
                    // As with Hand, the points selection tool is switched off before the mapper's
                    // inspect-box cursor takes over.
                    onMapperToolSelected();
                    mapper.TypeOfCursor = Mapper.HelperCode.MappingCursorType.InspectBox;
                    break;

                case ToolTypes.ToggleLayers:
                    mapper.ToggleLayerWindow();
                    break;
            }
        }
        private void onMapperToolSelected()
        {
            PointsSelectButtons.DeactivateSelectionTool();
        }

        private void onPointsSelectionToolSelected(object sender, EventArgs args)
        {
        }

        /// <summary>
        /// Resets the boundary opacity to fully opaque on every change. Both null and an empty list
        /// pass null, which deletes the boundary layer without recreating it.
        /// </summary>
        private void onBoundaryStoreChanged()
        {
            BoundaryOpacity = 1;

            if (BoundaryStore == null || !BoundaryStore.Any())
            {
                addBoundariesToMap(null, BOUNDARYLAYERNAME, 10);
            }
            else
            {
                addBoundariesToMap(BoundaryStore, BOUNDARYLAYERNAME, 10);
            }
        }

        #region Buttons

        private void buttonImport_Click(object sender, RoutedEventArgs e)
        {
            // The resolution sent is SurfacePixelSize, set from SelectedPixelSize only when a
            // surface is built, not when the combo selection changes.
            ImportSurfaceEvent?.Invoke(this, new ImportSurfaceEventArgs { Resolution = SurfacePixelSize });
        }

        private void buttonClose_Click(object sender, RoutedEventArgs e)
        {
            if (RequestCloseEvent != null)
                RequestCloseEvent(this, new EventArgs());
            else
                MessageBox.Show("The programmer forgot to wire up this close event :-(");
        }

        /// <summary>
        /// Removes the points held by PointsSelectButtons.SelectedPoints from Points.
        /// </summary>
        private void deleteSelectedCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            DeleteSelectedPoints();
        }

        private void deleteSelectedCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // The delete command is available only while the selection control reports selected
            // points.
            e.CanExecute = PointsSelectButtons.SelectedPointsExist;
        }

        /// <summary>
        /// Acts as a toggle: with a surface present it removes it; otherwise it validates the
        /// inputs and builds one. A parameter of "Path" picks NearestNeighbour and anything else
        /// picks NearestThree. DrawingEnabled is restored in finally, so early returns and failures
        /// re-enable the commands.
        /// </summary>
        private async void surfacePointsCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            DrawingEnabled = false;

            try
            {
                // Setting the store to null runs surfaceRasterStoreChanged, which clears the
                // raster layers and shows the raw points again.
                if (SurfaceRasterStore != null)
                {
                    SurfaceRasterStore = null;
                    return;
                }

                // At least four points are required; for example, a store with exactly 3 points is
                // rejected here.
                if (PointsSelectButtons.Points == null || PointsSelectButtons.Points.NumberOfPoints <= 3)
                {
                    MessageBoxHelper.Show("Insufficient data to create a surface.");
                    return;
                }

                if (PathWidth <= 0 || PathBreakDistance <= 0)
                {
                    MessageBoxHelper.Show("Path width and Separation must be a positive number.", "Alert");
                    return;
                }

                // The selection is cleared before surfacing so that no selection state remains
                // while the surface is built and shown.
                PointsSelectButtons.DeactivateSelectionTool();
                PointsSelectButtons.SelectNone();

                if (e.Parameter.ToString() == "Path")
                {
                    await surfaceAcrossBoundariesAsync(SurfaceMethod.NearestNeighbour);
                }
                else
                {
                    await surfaceAcrossBoundariesAsync(SurfaceMethod.NearestThree);
                }
            }
            finally
            {
                DrawingEnabled = true;
            }
        }

        private void surfacePointsCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = DrawingEnabled;
        }

        /// <summary>
        /// Clears the selection and its drawing layer, shifts the points if InlineShift is
        /// non-zero, then redraws. With InlineShift 0 it still clears the selection and redraws the
        /// unchanged points.
        /// </summary>
        private void inlineShiftCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            DrawingEnabled = false;

            try
            {
                if (PointsSelectButtons.Points == null || PointsSelectButtons.Points.NumberOfPoints <= 3)
                {
                    MessageBox.Show("There is not enough data points to shift");
                    return;
                }

                PointsSelectButtons.DeactivateSelectionTool();
                PointsSelectButtons.SelectNone();
                mapper.DeleteDrawingLayer(SELECTEDPOINTSLAYERNAME);
                PointsSelectButtons.SelectedPoints = null;

                if (InlineShift != 0)
                {
                    // The whole point list is replaced by the shifted result; PathBreakDistance is
                    // passed to ShiftLines with the shift amount.
                    var newPoints = PolyLineUtils.ShiftLines(Points.Points, InlineShift, PathBreakDistance);
                    Points.Points = newPoints;

                    //Once we have shifted the points - they are no longer the original points
                    UpdateUndoChangesToPointsVisibility();
                }

                // RedrawPoints also zooms to the full extent and recomputes the undo flag, so this
                // runs whether or not a shift happened.
                RedrawPoints();
            }
            finally
            {
                DrawingEnabled = true;
            }
        }

        private void inlineShiftCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = DrawingEnabled;
        }

        #endregion

        #endregion

        #region Properties

        public PointsStore Points
        {
            get
            {
                return (PointsStore)GetValue(PointsProperty);
            }
            set => SetValue(PointsProperty, value);
        }

        public float RatioOfPointsRendered
        {
            get
            {
                return (float)GetValue(RatioOfPointsRenderedProperty);
            }
            set => SetValue(RatioOfPointsRenderedProperty, value);
        }

        /// <summary>
        /// This is the original set of points that were read from text, etc.
        /// We need these to reafirm the points when the user changes things downstream, like using the surfacing from points tool
        /// or resetting the points to the "original points".
        /// </summary>
        public XYZPoint[] OriginalPoints { get; set; }

        public bool DrawingEnabled
        {
            get
            {
                return (bool)GetValue(DrawingEnabledProperty);
            }
            set => SetValue(DrawingEnabledProperty, value);
        }

        public bool PointsSelectButtonsEnabled
        {
            get
            {
                return (bool)GetValue(PointsSelectButtonsEnabledProperty);
            }
            set => SetValue(PointsSelectButtonsEnabledProperty, value);
        }

        public Visibility SurfaceButtonVisibility
        {
            get
            {
                return (Visibility)GetValue(SurfaceButtonVisibilityProperty);
            }
            set => SetValue(SurfaceButtonVisibilityProperty, value);
        }

        public Visibility ShiftLinesSectionVisibility
        {
            get
            {
                return (Visibility)GetValue(ShiftLinesSectionVisibilityProperty);
            }
            set => SetValue(ShiftLinesSectionVisibilityProperty, value);
        }

        /// <summary>
        /// This indicates that there are changes to the original points which method
        /// we use to see if there are any changes to the original points so that we can show the undo button.
        /// It does not mean that this points was created due to any changes.
        /// </summary>
        public bool IsChangesToOriginalPoints
        {
            get
            {
                return (bool)GetValue(IsChangesToOriginalPointsProperty);
            }
            set => SetValue(IsChangesToOriginalPointsProperty, value);
        }

        public double SearchRadius
        {
            get { return (double)GetValue(SearchRadiusProperty); }
            set { SetValue(SearchRadiusProperty, value); }
        }

        public double PathWidth
        {
            get
            {
                return (double)GetValue(PathWidthProperty);
            }
            set => SetValue(PathWidthProperty, value);
        }

        public double PathBreakDistance
        {
            get
            {
                return (double)GetValue(PathBreakDistanceProperty);
            }
            set => SetValue(PathBreakDistanceProperty, value);
        }

        /// <summary>
        /// Writing 0 from inside the callback re-enters it with 0, which is not negative, so the
        /// recursion stops; for example, -5 becomes 0.
        /// </summary>
        public static void OnPathBreakDistancePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if ((double)e.NewValue < 0)
            {
                ((PointSurfacer)d).PathBreakDistance = 0;
            }
        }

        public double InlineShift
        {
            get
            {
                return (double)GetValue(InlineShiftProperty);
            }
            set => SetValue(InlineShiftProperty, value);
        }

        public RasterStoreFast SurfaceRasterStore
        {
            get { return (RasterStoreFast)GetValue(SurfaceRasterStoreProperty); }
            set { SetValue(SurfaceRasterStoreProperty, value); }
        }

        public static void OnSurfaceRasterStorePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((PointSurfacer)d).surfaceRasterStoreChanged();
        }

        public double ImportCanvasWidth
        {
            get { return (double)GetValue(ImportCanvasWidthProperty); }
            set { SetValue(ImportCanvasWidthProperty, value); }
        }

        public double ImportCanvasHeight
        {
            get { return (double)GetValue(ImportCanvasHeightProperty); }
            set { SetValue(ImportCanvasHeightProperty, value); }
        }

        public double ImportArea
        {
            get { return (double)GetValue(ImportAreaProperty); }
            set { SetValue(ImportAreaProperty, value); }
        }

        public double RawDataOpacity
        {
            get { return (double)GetValue(RawDataOpacityProperty); }
            set { SetValue(RawDataOpacityProperty, value); }
        }

        public static void OnRawDataOpacityPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((PointSurfacer)d).setRawDataOpacity((double)e.NewValue);
        }

        public double SurfaceOpacity
        {
            get { return (double)GetValue(SurfaceOpacityProperty); }
            set { SetValue(SurfaceOpacityProperty, value); }
        }

        public static void OnSurfaceOpacityPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((PointSurfacer)d).setSurfaceOpacity((double)e.NewValue);
        }

        public double PointDiameter
        {
            get
            {
                return (double)GetValue(PointDiameterProperty);
            }
            set => SetValue(PointDiameterProperty, value);
        }

        /// <summary>
        /// Keeps the diameter positive: 0 or -3 both become 0.1, while 4 passes through unchanged.
        /// </summary>
        static private object coerceDiameterProperty(DependencyObject d, object baseValue)
        {
            var value = (double)baseValue;

            return Math.Max(0.1, value);
        }

        /// <summary>
        /// Every diameter change reshuffles and re-renders up to 500,000 circles.
        /// </summary>
        public static void OnPointDiameterPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((PointSurfacer)d).RedrawPoints();
        }

        public Tuple<double, string> SelectedPixelSize
        {
            get { return (Tuple<double, string>)GetValue(SelectedPixelSizeProperty); }
            set { SetValue(SelectedPixelSizeProperty, value); }
        }

        public static void OnSelectedPixelSizePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        public double SurfacePixelSize
        {
            get { return (double)GetValue(SurfacePixelSizeProperty); }
            set { SetValue(SurfacePixelSizeProperty, value); }
        }

        public List<Tuple<double, string>> SurfacingPixelSizeOptions
        {
            get { return (List<Tuple<double, string>>)GetValue(SurfacingPixelSizeOptionsProperty); }
            set { SetValue(SurfacingPixelSizeOptionsProperty, value); }
        }

        public int UtmZone
        {
            get
            {
                return (int)GetValue(UtmZoneProperty);
            }
            set => SetValue(UtmZoneProperty, value);
        }

        /// <summary>
        /// Keeps the map control's zone in step with this control's UtmZone.
        /// </summary>
        public static void OnUtmZonePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((PointSurfacer)d).mapper.UTMZone = Convert.ToInt32(e.NewValue);
        }

        public string UtmNs
        {
            get { return (string)GetValue(UtmNsProperty); }
            set { SetValue(UtmNsProperty, value); }
        }

        /// <summary>
        /// Keeps the map control's hemisphere value in step with UtmNs.
        /// </summary>
        public static void OnUtmNsPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((PointSurfacer)d).mapper.UTMNS = e.NewValue.ToString();
        }

        public List<List<Point>> BoundaryStore
        {
            get { return (List<List<Point>>)GetValue(BoundaryStoreProperty); }
            set { SetValue(BoundaryStoreProperty, value); }
        }

        public static void OnBoundaryStorePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((PointSurfacer)d).onBoundaryStoreChanged();
        }

        public double BoundaryOpacity
        {
            get { return (double)GetValue(BoundaryOpacityProperty); }
            set { SetValue(BoundaryOpacityProperty, value); }
        }

        public static void OnBoundaryOpacityPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((PointSurfacer)d).setBoundaryOpacity();
        }
        #endregion

        /// <summary>
        /// Update the boundaries opacity.
        /// </summary>
        private void setBoundaryOpacity()
        {
            mapper.SetLayerOpacity(BOUNDARYLAYERNAME, BoundaryOpacity);
        }

        /// <summary>
        /// Deletes the layer first so that repeated calls replace the boundaries rather than
        /// stacking them. Each ring is drawn as a black, 1-wide, solid polyline named "boundary0",
        /// "boundary1" and so on. With a null list, the layer stays deleted.
        /// </summary>
        private void addBoundariesToMap(List<List<Point>> boundaryList, string layerName, int stackIndex)
        {
            // First, delete any existing layer
            mapper.DeleteInteractiveVectorLayer(layerName);

            if (boundaryList != null)
            {
                var shapes = new List<IShape>(boundaryList.Count);

                uint i = 0;
                foreach (var list in boundaryList)
                {
                    // Each list goes through CloseRing before drawing so that it is drawn as a
                    // ring.
                    var ring = VectorStructures.Helpers.RingHelpers.CloseRing(list);

                    shapes.Add(new ShapePolyLine(ring.ToArray(), Colors.Black, 1.0d, System.Windows.Media.DashStyles.Solid, System.Windows.Media.PenLineCap.Flat, "boundary" + i, (int)i));
                    i++;
                }

                mapper.AddInteractiveVectorLayer(layerName);

                mapper.SetInteractiveShapes(layerName, shapes);
            }
        }

        /// <summary>
        /// Builds the surface from the current points. It selects which boundary rings matter, adds
        /// a concave hull when nearest-three surfacing has no ring, and prepares densified per-path
        /// points in path mode. It then creates and smooths the raster off the UI thread. It
        /// expects Points to be non-null, which the calling handler has checked.
        /// </summary>
        private async Task surfaceAcrossBoundariesAsync(SurfaceMethod surfaceMethod)
        {
            // Copies each non-empty ring into a new list so that the filtering below does not
            // alter the lists held by BoundaryStore.
            var rings = new List<List<Point>>(BoundaryStore?.Count ?? 0);
            if (BoundaryStore != null)
            {
                foreach (var list in BoundaryStore)
                {
                    if (list.Count > 0)
                        rings.Add(new List<Point>(list));
                }
            }

            var points2D = Points.Points.To2dPoints<double>().ToArray();
            List<Point> bounderyHull = MapLib.ConvexHull.GenerateConvexHull(points2D);

            // Drops rings that neither overlap nor touch the convex hull of the points.
            rings = removeNonRelevantBoundariesUsingConvexHull(bounderyHull, rings);

            // With two or more rings, keeps the rings that contain at least one point, plus empty
            // rings lying wholly inside one of those. For example, with ring A holding points,
            // empty ring B inside A and empty ring C elsewhere, A and B are kept. A single
            // remaining ring is kept without this test.
            if (rings.Count > 1)
            {
                var relevantBoundariesBag = new ConcurrentBag<List<Point>>();
                var emptyBoundariesBag = new ConcurrentBag<List<Point>>();

                // The point test runs in parallel, so concurrent bags collect the results and the
                // order of the rings is not preserved.
                Parallel.ForEach(rings, boundary =>
                {
                    if (VectorStructures.Helpers.RingHelpers.BoundaryContainsAnyPoint(boundary, points2D))
                    {
                        relevantBoundariesBag.Add(boundary);
                    }
                    else
                    {
                        emptyBoundariesBag.Add(boundary);
                    }
                });

                rings = new List<List<Point>>(relevantBoundariesBag);

                var containedEmptyBag = new ConcurrentBag<List<Point>>();

                if (emptyBoundariesBag.Count > 0)
                {
                    foreach (var relevant in relevantBoundariesBag)
                    {
                        foreach (var empty in emptyBoundariesBag)
                        {
                            if (VectorStructures.Helpers.RingHelpers.RingContainsAllPoints(relevant, empty))
                            {
                                containedEmptyBag.Add(empty);
                            }
                        }
                    }
                }

                rings.AddRange(containedEmptyBag);
            }

            // Nearest-three surfacing with no usable ring gets a concave hull of the points as its
            // boundary, with SearchRadius × 5 as its parameter (50 gives 250). It is skipped for
            // 500,000 or more points.
            if (surfaceMethod == SurfaceMethod.NearestThree && rings.Count == 0 && Points.Points.Count < 500000)
            {
                var concaveHull = MapLib.ConcaveHull.ConcaveHull.GenerateHull(points2D, SearchRadius * 5, CancellationToken.None);
                rings.Add(concaveHull);
            }

            SurfacePixelSize = SelectedPixelSize.Item1;

            // Nearest-three uses SearchRadius, no extrapolation and the rings. Path mode uses half
            // the path width for both radius and extrapolation and no rings; for example,
            // PathWidth 10 gives 5 and 5.
            var surfaceGenerationSettings = new SurfaceCreation
            {
                SurfaceMethod = surfaceMethod,
                SearchRadius = surfaceMethod == SurfaceMethod.NearestThree ? SearchRadius : PathWidth / 2,
                ExtrapolationDistance = surfaceMethod == SurfaceMethod.NearestThree ? 0 : PathWidth / 2,
                Boundaries = surfaceMethod == SurfaceMethod.NearestThree ? rings : null,
                PixelSize = SurfacePixelSize,
                LayerNamePrefix = SURFACELAYERNAME
            };

            IEnumerable<IEnumerable<XYZPoint>> groupedPolylines = null;
            var pointStore = Points;

            // In path mode, points are grouped into lines by PathBreakDistance and densified so
            // that no segment exceeds PathWidth / 4 (10 gives 2.5). The result goes into a new
            // store with the same UTM settings, leaving Points untouched.
            if (surfaceMethod != SurfaceMethod.NearestThree)
            {
                groupedPolylines = PolyLineUtils.GroupByDistance(Points.Points, PathBreakDistance);
                var finalPoints = new List<XYZPoint>();
                foreach (var line in groupedPolylines)
                {
                    finalPoints.AddRange(PolyLineUtils.LimitSegmentLength(line, PathWidth / 4.0));
                }

                pointStore = new PointsStore()
                {
                    UTMNS = Points.UTMNS,
                    UTMZone = Points.UTMZone,
                    Points = finalPoints
                };
            }


            // Progress arrives on the worker thread, so it is passed to the UI thread and scaled
            // into 0–90; for example, 50% is reported as 45.
            surfaceGenerationSettings.SurfacingProgressUpdateEvent += (ss, e) =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    ProgressChangedEvent?.Invoke(this, new ProgressChangedEventArgs((int)((double)e.ProgressPercentage * 9.0 / 10.0), "Surfacing"));
                });
            };

            // Surface creation runs on the thread pool so that the UI stays responsive; the await
            // resumes on the calling UI thread.
            var surface = await Task.Run(() => surfaceGenerationSettings.CreateSurface(pointStore));

            // Now Smooth in the background
            await Task.Run(() =>
            {
                // Three is passed to the smoothing routine, and surface, the object it was given,
                // is what gets assigned next. Its progress maps into 90–100, so 50% is reported as
                // 95.
                return RasterMorphs.ApplyGridSmooth(surface, 3, (ss, e) =>
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        ProgressChangedEvent?.Invoke(this, new ProgressChangedEventArgs((int)(90.0 + (double)e.ProgressPercentage / 10.0), "Surfacing"));
                    });
                });
            });

            // Assigning here, back on the UI thread, runs surfaceRasterStoreChanged, which draws
            // the surface and hides the raw points.
            SurfaceRasterStore = surface;

            // Only path-mode runs have groups. Each non-empty group is reduced with
            // Douglas–Peucker at half a cell width, so a 2-unit pixel gives a tolerance of 1.
            if ((groupedPolylines?.Any() ?? false))
            {
                var polylines = new List<List<Point>>(); 

                foreach(var points in groupedPolylines)
                {
                    if(points.Any())
                    {
                        var reducedPoints = LineSimplifier.DouglasPeuckerReduction(points.Select(p => new Point(p.X, p.Y)).ToList(), surface.CellWidth / 2).ToList();
                        polylines.Add(reducedPoints);
                    }
                }

                this.Polylines = polylines;
            }

            // int.MaxValue, not 100, signals listeners that the run has finished.
            ProgressChangedEvent?.Invoke(this, new ProgressChangedEventArgs(int.MaxValue, ""));
        }

        /// <summary>
        /// Keeps the UI in step with the surface. Point selection is enabled only while there is no
        /// surface, and surface opacity resets to 1 either way. A new surface hides the raw points
        /// and fills the size and area figures; removal reverses all of this.
        /// </summary>
        private void surfaceRasterStoreChanged()
        {
            UpdatePointsSelectButtonsIsEnabled();
            SurfaceOpacity = 1;

            if (SurfaceRasterStore == null)
            {
                mapper.DeleteAllRasterLayers();
                removeSurfaceImage.Visibility = Visibility.Collapsed;
                removePathsSurfaceImage.Visibility = Visibility.Collapsed;
                RawDataOpacity = 1;
                ImportCanvasWidth = 0;
                ImportCanvasHeight = 0;
                ImportArea = 0;
            }
            else
            {
                removeSurfaceImage.Visibility = Visibility.Visible;
                removePathsSurfaceImage.Visibility = Visibility.Visible;
                RawDataOpacity = 0;

                addRasterToMap(SurfaceRasterStore, SURFACELAYERNAME, 0);

                // Extent is cell size times cell count; for example, 2-unit cells across 500
                // columns give 1000.
                ImportCanvasWidth = SurfaceRasterStore.CellWidth * SurfaceRasterStore.ColumnCount;
                ImportCanvasHeight = SurfaceRasterStore.CellHeight * SurfaceRasterStore.RowCount;
                // Area counts the cells that are not the null value and multiplies by CellWidth
                // squared; for example, 10,000 filled cells at 2 units give 40,000.
                ImportArea = new DataStatistics(SurfaceRasterStore.GetGrid(), SurfaceRasterStore.NullValue).Count * SurfaceRasterStore.CellWidth * SurfaceRasterStore.CellWidth;
            }
        }

        /// <summary>
        /// Deletes the named layer for a null store. Otherwise it names the raster after the layer
        /// and copies its UTM settings into this control, which also pushes them to the mapper. It
        /// then renders a bitmap with thematic colours when the discrete tables are valid, and
        /// continuous colours otherwise.
        /// </summary>
        private void addRasterToMap(RasterStore rasterStore, string layerName, int stackIndex)
        {
            if (rasterStore == null)
            {
                mapper.DeleteRasterLayer(layerName);
            }
            else
            {
                rasterStore.RasterName = layerName;
                UtmNs = rasterStore.UTMNS;
                UtmZone = rasterStore.UTMZone; 

                // apply color table to create bitmap
                if (ColorTablesLib.DiscreteColorTablesAreValid(rasterStore))
                {
                    // A stackIndex of 0 or below lets the mapper place the layer itself; a
                    // positive index is passed through.
                    if (stackIndex > 0)
                        mapper.AddRasterData(layerName, rasterStore.Envelope, BitmapHelpers.CreateBitmapUsingThematicColors(rasterStore), stackIndex);
                    else
                        mapper.AddRasterData(layerName, rasterStore.Envelope, BitmapHelpers.CreateBitmapUsingThematicColors(rasterStore));
                }
                else
                {
                    if (stackIndex > 0)

                        mapper.AddRasterData(layerName, rasterStore.Envelope, BitmapHelpers.CreateBitmapUsingContinuousColors(rasterStore), stackIndex);
                    else
                        mapper.AddRasterData(layerName, rasterStore.Envelope, BitmapHelpers.CreateBitmapUsingContinuousColors(rasterStore));
                }
            }
        }

        /// <summary>
        /// Update the raw data opacity.
        /// </summary>
        /// <param name="opacity"></param>
        private void setRawDataOpacity(double opacity)
        {
            mapper.SetLayerOpacity(RAWPOINTSLAYERNAME, opacity);
        }

        /// <summary>
        /// Update the surface opacity.
        /// </summary>
        /// <param name="opacity"></param>
        private void setSurfaceOpacity(double opacity)
        {
            mapper.SetLayerOpacity(SURFACELAYERNAME, opacity);
        }

        /// <summary>
        /// Stops any running search radius calculation; with none started, nothing happens.
        /// </summary>
        public void Cancel()
        {
            _searchRadiusCalculationCancellationToken?.Cancel();
        }

        /// <summary>
        /// Cancels any earlier run, starts a new one, and shows the busy indicator. The search
        /// radius becomes twice the swath width of the first 10,000 points; for example, 12.5 gives
        /// 25. A NaN width or 3 or fewer points leaves the radius unchanged. finalAction runs after
        /// every outcome.
        /// </summary>
        public async Task RecalculateSearchRadiusAsync(Action finalAction = null)
        {
            if (_searchRadiusCalculationCancellationToken != null)
            {
                _searchRadiusCalculationCancellationToken.Cancel();
            }

            _searchRadiusCalculationCancellationToken = new CancellationTokenSource();

            RecalcSearchRadius.Visibility = Visibility.Visible;

            try
            {
                // The list is read on the UI thread before the work moves to the thread pool.
                var points = Points.Points;

                var newSearchRadius = await Task.Run(() =>
               {
                   //Only analysies up to 10,000 points to make it quicker
                   if (points != null && points.Count > 3)
                   {
                       // Take reads the first 10,000 points in list order, not a random sample.
                       var onStreetWidth = SwathWidthAnalyser.GetSwathWidth(points.Take(10000), null, _searchRadiusCalculationCancellationToken.Token);

                       if (!double.IsNaN(onStreetWidth))
                       {
                           return (double?)(2.0 * onStreetWidth);
                       }
                   }

                   return null;
               }, _searchRadiusCalculationCancellationToken.Token);

                if (newSearchRadius != null)
                {
                    SearchRadius = newSearchRadius.Value;
                }
            }
            catch (OperationCanceledException)
            {
                // Drop the task on the floor
            }
            catch (Exception ex)
            {
                // Any other failure is reported to telemetry and the current radius is kept.
                Telemetry.TrackException(ex);
            }
            finally
            {
                RecalcSearchRadius.Visibility = Visibility.Hidden;
                finalAction?.Invoke();
            }
        }

        /// <summary>
        /// Update the stored points and redraw
        /// </summary>
        public void RedrawPoints()
        {
            if (mapper.UTMZone < 0 && Points != null)
            {
                UtmZone = Points.UTMZone;
                UtmNs = Points.UTMNS;
            }

            if (Points == null)
            {
                mapper.DeleteDrawingLayer(RAWPOINTSLAYERNAME);
                UpdateUndoChangesToPointsVisibility();
                return;
            }

            var listOfShapeCircles = new List<ShapeCircle>();

            //We will use the continuous color table that is selected in the program to apply colors to our drawn circles.
            //This looks the best, given that we will allow the user to select any table and color there points with that.
            var colorTable = ColorTablesLib.SelectedContinuousColorTable();
            // One brush per colour-table entry, keyed by its index, so that each circle looks up a
            // shared brush instead of creating its own.
            var brushes = new Dictionary<int, SolidColorBrush>();
            // An alpha of 255 draws the circles fully opaque.
            byte transparency = 255;

            for (var i = 0; i < colorTable.ColorTableRed.Length; i++)
            {
                var brush = new SolidColorBrush(Color.FromArgb(transparency, (byte)colorTable.ColorTableRed[i], (byte)colorTable.ColorTableGreen[i], (byte)colorTable.ColorTableBlue[i]));
                // Freezing lets the brushes made on the UI thread be used by the Parallel.ForEach
                // workers below.
                brush.Freeze();
                brushes.Add(i, brush);
            }

            var radius = (float)PointDiameter / 2f;

            // Shuffling a copied list leaves the order of Points.Points unchanged.
            var listOfPoints = Points.Points.ToList();

            //Here we shuffle the points prior to taking only the first 500,000, so we get a random representation of the points.
            //If we do not do this, we may not draw, by chance, points around a particular breakline.
            listOfPoints.Shuffle();

            var stats = Points.ZStats;
            // It took 5 seconds to render 1,000,000 points on a decent core i5.
            var renderNumber = 500000;

            // Integer division: 1,200,000 points give 2, and anything up to 999,999 gives 1
            // because of the Math.Max.
            RatioOfPointsRendered = Math.Max(1, listOfPoints.Count / renderNumber);

            // index is the position within the shuffled sample, so a point's circle name can
            // differ between redraws.
            Parallel.ForEach(listOfPoints.Take(renderNumber), (point, loopState, index) =>
            {
                // Maps Z onto a colour-table index using the Z range and minimum; that index must
                // be a key in brushes.
                var colorTableIndex = BitmapHelpers.ScaledValue(point.Z, stats.Range, stats.Minimum);

                var brush = brushes[colorTableIndex];

                var circle = new ShapeCircle(point.X, point.Y, radius, brush, index.ToString());

                // Workers add concurrently, so the list is locked; the circles end up in no fixed
                // order.
                lock (listOfShapeCircles)
                {
                    listOfShapeCircles.Add(circle);
                }
            });

            mapper.SetCircles(RAWPOINTSLAYERNAME, listOfShapeCircles, false);
            mapper.ZoomToFullExtent(true);

            UpdateUndoChangesToPointsVisibility();
        }

        /// <summary>
        /// Removes only the drawn layers; Points and the selection are left as they are.
        /// </summary>
        public void ClearPoints()
        {
            mapper.DeleteDrawingLayer(SELECTEDPOINTSLAYERNAME);
            mapper.DeleteDrawingLayer(RAWPOINTSLAYERNAME);
        }

        /// <summary>
        /// Keeps every point that is not in the selection, replaces Points with the remainder, then
        /// clears the selection. It recomputes the undo flag, starts a search radius recalculation
        /// and redraws. It does nothing when there are no points or no selection.
        /// </summary>
        public void DeleteSelectedPoints()
        {
            if (Points == null || Points.NumberOfPoints <= 0)
                return;

            if ((PointsSelectButtons.SelectedPoints == null) || (PointsSelectButtons.SelectedPoints.Count <= 0))
                return;

            mapper.DeleteDrawingLayer(SELECTEDPOINTSLAYERNAME);

            // The capacity is the expected survivor count; for example, 1,000 points with 200
            // selected gives 800.
            var leftOverPoints = new List<XYZPoint>(Points.NumberOfPoints - PointsSelectButtons.SelectedPoints.Count);

            foreach (var pt in Points.Points)
            {
                if (!PointsSelectButtons.SelectedPoints.Contains(pt))
                {
                    leftOverPoints.Add(pt);
                }
            }

            PointsSelectButtons.SelectedPoints = null;

            Points.Points = leftOverPoints;

            UpdateUndoChangesToPointsVisibility();

            // Not awaited: the redraw below proceeds while the radius is recalculated in the
            // background.
            RecalculateSearchRadiusAsync();

            RedrawPoints();
        }

        /// <summary>
        /// Selection needs no surface and at least one point, and the surface button needs four or
        /// more points; with exactly 3 points, selection is enabled but the button is collapsed.
        /// </summary>
        public void UpdatePointsSelectButtonsIsEnabled()
        {
            PointsSelectButtonsEnabled = SurfaceRasterStore == null && Points != null && Points.NumberOfPoints > 0;
            SurfaceButtonVisibility = Points != null && Points.NumberOfPoints > 3 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Without OriginalPoints there is nothing to undo. Otherwise the flag is set when any
        /// element or the count differs.
        /// </summary>
        public void UpdateUndoChangesToPointsVisibility()
        {
            if (OriginalPoints == null)
            {
                IsChangesToOriginalPoints = false;
                return;
            }

            IsChangesToOriginalPoints = !Points.Points.SequenceEqual(OriginalPoints);
        }

        /// <summary>
        /// Keeps a boundary if either ring has a vertex inside the other or their edges cross. A
        /// ring lying wholly apart from the hull fails all three tests and is dropped.
        /// </summary>
        private List<List<Point>> removeNonRelevantBoundariesUsingConvexHull(List<Point> boundingHull, List<List<Point>> boundaryStore)
        {
            var finalBoundaries = new List<List<Point>>();

            foreach (var boundary in boundaryStore)
            {
                //if the bounding hull contains any points in the boundary then we can use it
                if (VectorStructures.Helpers.RingHelpers.BoundaryContainsAnyPoint(boundary, boundingHull) ||
                    VectorStructures.Helpers.RingHelpers.BoundaryContainsAnyPoint(boundingHull, boundary))
                {
                    finalBoundaries.Add(boundary);
                    continue;
                }

                //if the bounding hull and boundary intersect then we can use the boundary
                if (VectorStructures.Helpers.RingHelpers.RingsIntersect(boundary, boundingHull))
                {
                    finalBoundaries.Add(boundary);
                    continue;
                }
            }

            return finalBoundaries;
        }

        /// <summary>
        /// Starts a recalculation from a mouse click without awaiting it; the busy indicator shows
        /// its progress.
        /// </summary>
        private void recalculateSearchRadius(object sender, MouseButtonEventArgs e)
        {
            RecalculateSearchRadiusAsync();
        }

        /// <summary>
        /// Editing the radius cancels a running calculation; when the cancellation surfaces as
        /// OperationCanceledException, the computed value is not assigned over the user's entry.
        /// </summary>
        private void searchRadiusText_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            _searchRadiusCalculationCancellationToken?.Cancel();
        }

        private void resetPoints_Click(object sender, RoutedEventArgs e)
        {
            // Assigns a fresh list copied from OriginalPoints, so later edits to Points leave the
            // originals intact. The redraw then finds the two equal and clears the undo flag.
            Points.Points = OriginalPoints.ToList();
            RedrawPoints();
        }
    }
}
