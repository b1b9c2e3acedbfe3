using CommonLib.HelperCode;
using g3;
using MapLib;
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ControlGradeDesign
{
    /// <summary>
    /// Interaction logic for ExportEzigradeOptions.xaml
    /// </summary>
    public partial class WindowExportEzigradeOptions : Window
    {
        /// <summary>
        /// Full-resolution mesh built from SurfaceToSimplify. Every simplification starts from this
        /// mesh, never from a previous result.
        /// </summary>
        DMesh3 _completeMesh = null;
        /// <summary>
        /// Null means the preview is stale or still running. The OK button then simplifies again
        /// before closing.
        /// </summary>
        public DMesh3 SimplifiedMesh = null;
        public bool IsCancelled = true;

        /// <summary>
        /// This property holds the meshes offset values
        /// </summary>
        public Point MeshOffset = new Point(0, 0);

        /// <summary>
        /// Constructor for the ExportEzigradeOptions window
        /// </summary>
        public WindowExportEzigradeOptions()
        {
            InitializeComponent();
            this.Loaded += windowExportEzigradeOptions_Loaded;
        }

        /// <summary>
        /// The throttle is created on load. A quality change before then starts no preview.
        /// </summary>
        void windowExportEzigradeOptions_Loaded(object sender, RoutedEventArgs e)
        {
            // Quality changes are throttled by 250 ms, so dragging the slider does not start a
            // simplification on every tick.
            SimplifyThrottle = new DispatcherThrottle(250, previewQuality_Elapsed, true);
        }

        #region Properties

        /// <summary>
        /// This is the dependency property that defines the surface which will be simplified. 
        /// </summary>
        public static readonly DependencyProperty SurfaceToSimplifyProperty = DependencyProperty.Register("SurfaceToSimplify", typeof(RasterStoreFast), typeof(WindowExportEzigradeOptions), new PropertyMetadata(null, surfaceToSimplifyProperty_Changed));
        /// <summary>
        /// This is the dependency property for the binding infrastructure. Do not call this function directly. Use the interface provided for this property.
        /// </summary>
        public RasterStoreFast SurfaceToSimplify
        {
            get { return (RasterStoreFast)GetValue(SurfaceToSimplifyProperty); }
            set { SetValue(SurfaceToSimplifyProperty, value); }
        }

        /// <summary>
        /// Building the mesh happens synchronously on the UI thread whenever a non-null surface is
        /// set. Setting it to null keeps the old mesh.
        /// </summary>
        static void surfaceToSimplifyProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var window = d as WindowExportEzigradeOptions;
            if (window != null && window.SurfaceToSimplify != null)
            {
                window.populateMeshFrom(window.SurfaceToSimplify);
            }
        }

        /// <summary>
        /// This is the dependency property that holds the busy status shown while the mesh is being simplified.
        /// </summary>
        public static readonly DependencyProperty BusyStatusProperty = DependencyProperty.Register("BusyStatus", typeof(BusyStatus), typeof(WindowExportEzigradeOptions), new PropertyMetadata(null));
        /// <summary>
        /// this is the dependency property for the binding infrastructure. Do not call this function directly. Use the interface provided for this property.
        /// </summary>
        public BusyStatus BusyStatus
        {
            // Creates and stores a BusyStatus on first read, so callers never see null.
            get => (BusyStatus)GetValue(BusyStatusProperty) ?? (BusyStatus = new BusyStatus());
            set => SetValue(BusyStatusProperty, value);
        }

        void populateMeshFrom(RasterStoreFast toExport)
        {
            var meshAndOffset = MeshHelpers.ToMesh(toExport);
            _completeMesh = meshAndOffset.Item1;
            MeshOffset = meshAndOffset.Item2;
        }

        /// <summary>
        /// This is the dependency property that is used to show the current amount of triangulation that will happen when the ezigrade is exported.
        /// </summary>
        public static readonly DependencyProperty TriangulationQualityProperty = DependencyProperty.Register("TriangulationQuality", typeof(double), typeof(WindowExportEzigradeOptions), new PropertyMetadata(100.0, onTriangulationQualityProperty_Changed));
        /// <summary>
        /// this is the dependency property for the binding infrastructure. Do not call this function directly. Use the interface provided for this property.
        /// </summary>
        public double TriangulationQuality
        {
            get => (double)GetValue(TriangulationQualityProperty);
            // Clamped to the range 1–100. For example, 0 becomes 1 and 150 becomes 100. The slider
            // uses the same range.
            set => SetValue(TriangulationQualityProperty, Math.Max(1, Math.Min(value, 100)));
        }

        static void onTriangulationQualityProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var window = d as WindowExportEzigradeOptions;
            if (window != null)
            {
                // Clears the stale preview at once, so OK never exports a mesh made for an older
                // quality.
                window.SimplifiedMesh = null;
                window.SimplifyThrottle?.Kick();
            }
        }

        /// <summary>
        /// This property holds the dispatcher throttle that will continuousy update the simplifiedmesh
        /// </summary>
        public static readonly DependencyProperty SimplifyThrottleProperty = DependencyProperty.Register("SimplifyThrottle", typeof(DispatcherThrottle), typeof(WindowExportEzigradeOptions), new PropertyMetadata(null));
        /// <summary>
        /// This is the dependency property for the binding infrastructure. Do not call this function directly. Use the interface provided for this property.
        /// </summary>
        public DispatcherThrottle SimplifyThrottle
        {
            get => (DispatcherThrottle)GetValue(SimplifyThrottleProperty);
            set => SetValue(SimplifyThrottleProperty, value);
        }

        /// <summary>
        /// Runs on the throttle. It stores both the preview mesh and its error for display.
        /// </summary>
        async Task previewQuality_Elapsed(CancellationToken canceller = default(CancellationToken))
        {
            (SimplifiedMesh, ErrorDirtPerAreaChosenUnits) = await simplifyTheMesh(_completeMesh, MeshOffset, SurfaceToSimplify, TriangulationQuality, true, BusyStatus.ProgressChangedEventHandler, canceller);
        }

        /// <summary>
        /// Simplifies off the UI thread and optionally measures the average height difference from
        /// the raster. At 100 % quality, or without the error calculation, the error is 0.
        /// </summary>
        static async Task<(DMesh3 mesh, double errorDirtPerAreaChosenUnits)> simplifyTheMesh(DMesh3 meshToSimplify, Point meshOffset, RasterStoreFast rasterToSimplify, double quality, bool withErrorCalculation, ProgressChangedEventHandler progressChanged = null, CancellationToken canceller = default(CancellationToken))
        {
            DMesh3 simplifiedMesh = null;

            //Go async to update the progress on a BusyIndicator
            await Task.Run(() => { simplifiedMesh = MeshHelpers.SimplifyMeshByTrianglePercentage(meshToSimplify, quality, null, canceller); });

            // Volume per unit area in the chosen units: the cubic-metre difference is converted to
            // volume units, then divided by the size of one square metre in area units.
            var errorDirtPerAreaChosenUnits = (quality < 100 && withErrorCalculation)
                ? Units.CubicMeters2ChosenVolumeUnits(await Task.Run(() => MeshHelpers.AverageDiffFromGridLayer(simplifiedMesh, meshOffset, rasterToSimplify, null, canceller))) /
                Units.SquareMeters2ChosenAreaUnits(1)
                : 0;

            return (simplifiedMesh, errorDirtPerAreaChosenUnits);

        }

        /// <summary>
        /// The error value to show in the window
        /// </summary>
        public static readonly DependencyProperty ErrorDirtPerAreaChosenUnitsProperty = DependencyProperty.Register("ErrorDirtPerAreaChosenUnits", typeof(double), typeof(WindowExportEzigradeOptions), new PropertyMetadata(0.0));
        /// <summary>
        /// The error value to show in the window
        /// </summary>
        public double ErrorDirtPerAreaChosenUnits
        {
            get { return (double)GetValue(ErrorDirtPerAreaChosenUnitsProperty); }
            set { SetValue(ErrorDirtPerAreaChosenUnitsProperty, value); }
        }

        #endregion

        #region Functions

        /// <summary>
        /// Cancels any pending preview first, so it cannot overwrite SimplifiedMesh after the
        /// export mesh is built.
        /// </summary>
        async void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            SimplifyThrottle.Cancel();
            if (SimplifiedMesh == null)
            {
                // The export pass skips the error calculation, because the value is only shown in
                // the preview.
                using (BusyStatus.Start("Exporting .ezigrade"))
                {
                    (SimplifiedMesh, ErrorDirtPerAreaChosenUnits) = await simplifyTheMesh(_completeMesh, MeshOffset, SurfaceToSimplify, TriangulationQuality, false);
                }
            }
            IsCancelled = false;
            this.Close();
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            IsCancelled = true;
            this.Close();
        }

        #endregion
    }
}
