/*
 * Lets the user check and adjust the grid that will be written to a control file before export. On
 * load it builds the design and cut/fill grids from the three elevation surfaces and sizes an
 * output grid around them. It then reports whether the pixel count and the longest-edge-to-pixel
 * ratio stay within limits that apply only to the CutFill type. Resampling to a new pixel size
 * rebuilds both grids from untouched copies and repeats the check, and IsCancelled is cleared only
 * by OK.
 */
using System;
using System.Windows;
using TrimbleDotGpsLib;
using ControlLayerManagement.Models;
using MapLib;
using CommonLib.HelperCode;
using TrimbleDotGpsLib.HelperCode;

namespace ControlGradeDesign
{
    /// <summary>
    /// Interaction logic for ExportDotGpsOptions.xaml
    /// </summary>
    public partial class WindowExportDotGpsOptions : Window
    {
        public WindowExportDotGpsOptions(ElevationLayerVariables elevationSurface, ElevationLayerVariables designSurface, ElevationLayerVariables cutFillSurface, XYZPoint masterBenchLocation)
        {
            InitializeComponent();
            this.Loaded += windowExportDotGpsOptions_Loaded;

            // Only buttonOk_Click sets this to false, so closing by Cancel or the window frame
            // reports a cancelled export.
            IsCancelled = true;
            ElevationSurface = elevationSurface;
            DesignSurface = designSurface;
            CutFillSurface = cutFillSurface;
            MasterBenchLocation = masterBenchLocation;
        }

        void windowExportDotGpsOptions_Loaded(object sender, RoutedEventArgs e)
        {
            // Make the grid splines.
            (DesignGrid, CutFillGrid) = ExportControlFileModel.GetTrimbleElevationGrids(ElevationSurface, DesignSurface, CutFillSurface);

            // The check needs both grids, so it must follow the grid build above.
            checkFileSize();

            // Suggests a resample size of twice the current pixel size, so 0.5 becomes 1.0; this
            // replaces the default of 2.0.
            NewPixelSize = DesignGrid.PixelSize * 2.0;
        }

        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            IsCancelled = false;
            this.Close();
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Runs when FieldLevelIIType changes. The cached FileSizeBlob is reused, so only the
        /// CutFill gating of the two checks changes the result.
        /// </summary>
        void fieldLevelIITypePropertyChanged()
        {
            FileSizeIsOk = true;
            checkFileSize();
        }

        #region Public properties

        public bool IsCancelled { get; set; }
        public ElevationLayerVariables ElevationSurface { get; set; }
        public ElevationLayerVariables DesignSurface { get; set; }
        public ElevationLayerVariables CutFillSurface { get; set; }

        public SerializableGridLayer DesignGrid { get; set; }
        public SerializableGridLayer CutFillGrid { get; set; }
        public SerializableGridLayer OriginalDesignGrid { get; set; }
        public SerializableGridLayer OriginalCutFillGrid { get; set; }

        public XYZPoint MasterBenchLocation { get; set; }
        /// <summary>
        /// Cached result of converting the cut/fill grid to the output grid. checkFileSize builds
        /// it only when it is null, and buttonResample_Click clears it so the next check rebuilds
        /// it.
        /// </summary>
        public Tuple<TrimbleDotGpsLib.Trimble.Grid, XYZPoint, short[]> FileSizeBlob { get; set; }

        #endregion

        #region Dependency Properties

        /// <summary>
        /// Defaults to Design, under which both size checks pass; each change re-runs the checks
        /// through fieldLevelIITypePropertyChanged.
        /// </summary>
        public static readonly DependencyProperty FieldLevelIITypeProperty = DependencyProperty.Register("FieldLevelIIType", typeof(FieldLevelIITypes), typeof(WindowExportDotGpsOptions), new FrameworkPropertyMetadata(FieldLevelIITypes.Design, new PropertyChangedCallback(OnFieldLevelIITypePropertyChanged)));
        public FieldLevelIITypes FieldLevelIIType
        {
            get => (FieldLevelIITypes)GetValue(FieldLevelIITypeProperty);
            set => SetValue(FieldLevelIITypeProperty, value);
        }
        public static void OnFieldLevelIITypePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((WindowExportDotGpsOptions)d).fieldLevelIITypePropertyChanged();
        }

        /// <summary>
        /// Used when sizing the output grid. A change here does not re-run checkFileSize, and the
        /// cached FileSizeBlob keeps the old direction until a resample clears it.
        /// </summary>
        public static readonly DependencyProperty RowDirectionDegreesProperty = DependencyProperty.Register("RowDirectionDegrees", typeof(double), typeof(WindowExportDotGpsOptions), new PropertyMetadata(0.0));
        public double RowDirectionDegrees
        {
            get => (double)GetValue(RowDirectionDegreesProperty);
            set => SetValue(RowDirectionDegreesProperty, value);
        }

        public static readonly DependencyProperty NewPixelSizeProperty = DependencyProperty.Register("NewPixelSize", typeof(double), typeof(WindowExportDotGpsOptions), new PropertyMetadata(2.0));
        public double NewPixelSize
        {
            get => (double)GetValue(NewPixelSizeProperty);
            set => SetValue(NewPixelSizeProperty, value);
        }

        /// <summary>
        /// Stays -1 until the first checkFileSize sets it from the output grid size.
        /// </summary>
        public static readonly DependencyProperty OuputPixelCountProperty = DependencyProperty.Register("OuputPixelCount", typeof(int), typeof(WindowExportDotGpsOptions), new PropertyMetadata(-1));
        public int OuputPixelCount
        {
            get => (int)GetValue(OuputPixelCountProperty);
            set => SetValue(OuputPixelCountProperty, value);
        }

        public static readonly DependencyProperty FmxFileSizeMessageProperty = DependencyProperty.Register("FmxFileSizeMessage", typeof(string), typeof(WindowExportDotGpsOptions), new PropertyMetadata(string.Empty));
        public string FmxFileSizeMessage
        {
            get => (string)GetValue(FmxFileSizeMessageProperty);
            set => SetValue(FmxFileSizeMessageProperty, value);
        }

        public static readonly DependencyProperty FileSizeIsOkProperty = DependencyProperty.Register("FileSizeIsOk", typeof(bool), typeof(WindowExportDotGpsOptions), new PropertyMetadata(true));
        public bool FileSizeIsOk
        {
            get => (bool)GetValue(FileSizeIsOkProperty);
            set => SetValue(FileSizeIsOkProperty, value);
        }

        public static readonly DependencyProperty FmxFilePixelToWidthRatioMessageProperty = DependencyProperty.Register("FmxFilePixelToWidthRatioMessage", typeof(string), typeof(WindowExportDotGpsOptions), new PropertyMetadata(string.Empty));
        public string FmxFilePixelToWidthRatioMessage
        {
            get => (string)GetValue(FmxFilePixelToWidthRatioMessageProperty);
            set => SetValue(FmxFilePixelToWidthRatioMessageProperty, value);
        }

        public static readonly DependencyProperty PixelToWidthRatioIsOkProperty = DependencyProperty.Register("PixelToWidthRatioIsOk", typeof(bool), typeof(WindowExportDotGpsOptions), new PropertyMetadata(true));
        public bool PixelToWidthRatioIsOk
        {
            get => (bool)GetValue(PixelToWidthRatioIsOkProperty);
            set => SetValue(PixelToWidthRatioIsOkProperty, value);
        }
        #endregion

        /// <summary>
        /// Sets the two warning messages and their OK flags. Both limits apply only when
        /// FieldLevelIIType is CutFill; otherwise both flags end true.
        /// </summary>
        void checkFileSize()
        {
            if (FileSizeBlob == null)
            {
                // The envelope is found from both grids, the design pixel size, the bench location
                // and the row direction, and the output grid is then built from the cut/fill grid.
                DotGpsGridSpecs dotGpsGridSpecs = TrimbleDotGpsLib.DotGps.FindEnclosingEnvelope(DesignGrid, CutFillGrid, DesignGrid.PixelSize, MasterBenchLocation, RowDirectionDegrees);
                FileSizeBlob = TrimbleDotGpsLib.DotGps.GetDotGpsGridFromUtmGrid(CutFillGrid, dotGpsGridSpecs, true);
            }

            OuputPixelCount = (int)FileSizeBlob.Item1.getSize();
            // For example, 600,000 pixels exceeds the 500,000 limit, and the message estimates
            // 600,000 * 2 / 1,000,000 = 1.20 MB, at two bytes per pixel.
            if (OuputPixelCount > 500000 && FieldLevelIIType == FieldLevelIITypes.CutFill)
            {
                FmxFileSizeMessage = $"It is likely that your control file will end up being too large (it is a bit larger than {(OuputPixelCount * 2 / 1000000.0).ToString("N2")}MB). You should increase the pixel size in order to decrease the file size. Alternatively, if you need the higher definition, you could divide your design into smaller sub-regions.";
                FileSizeIsOk = false;
            }
            else
            {
                FmxFileSizeMessage = @"Your file size will likely be less than the maximum amount. Yahoo!";
                FileSizeIsOk = true;
            }

            // Compares the longest envelope side with the cut/fill pixel size: a 1,200 m side at 2
            // m pixels gives 600 and fails, while 2.5 m pixels give 480 and pass.
            if (Math.Max(CutFillGrid.Envelope.Width, CutFillGrid.Envelope.Height) / CutFillGrid.PixelSize > 500 && FieldLevelIIType == FieldLevelIITypes.CutFill)
            {
                FmxFilePixelToWidthRatioMessage = $"Your longest edge ({Math.Max(CutFillGrid.Envelope.Width, CutFillGrid.Envelope.Height)}m) must not be more than 500X your pixel size ({CutFillGrid.PixelSize}m).";
                PixelToWidthRatioIsOk = false;
            }
            else
            {
                FmxFilePixelToWidthRatioMessage = "";
                PixelToWidthRatioIsOk = true;
            }
        }

        private void buttonResample_Click(object sender, RoutedEventArgs e)
        {
            // Cleared before validation can return, so even a rejected request makes the next
            // check rebuild the output grid.
            FileSizeBlob = null;
            // Floating-point remainder: 2.5 % 0.25 is 0 and passes, while 2.1 leaves a remainder
            // and is rejected.
            if (NewPixelSize % 0.25 != 0)
            {
                MessageBox.Show("The new pixel size must be a multiple of 0.25.");
                return;
            }
            // While either check fails, only a size larger than the current design pixel size is
            // accepted. When both pass, any multiple of 0.25 may be used, including a smaller or
            // equal one.
            if ((!FileSizeIsOk || !PixelToWidthRatioIsOk) && DesignGrid.PixelSize >= NewPixelSize)
            {
                MessageBox.Show("The new pixel size must be larger than your current pixel size in order to make things right");
                return;
            }

            // The first resample keeps clones of the grids built on load, so every later resample
            // starts from them and does not compound earlier resampling.
            if (OriginalDesignGrid == null)
                OriginalDesignGrid = DesignGrid.Clone(null);

            if(OriginalCutFillGrid == null)
                OriginalCutFillGrid = CutFillGrid.Clone(null);

            DesignGrid = OriginalDesignGrid.Resample(NewPixelSize, $"Serialized Grid");
            CutFillGrid = OriginalCutFillGrid.Resample(NewPixelSize, $"Serialized Grid");

            // A mismatch only warns; the resampled grids are kept and checked as they are.
            if(DesignGrid.Envelope != CutFillGrid.Envelope)
            {
                MessageBox.Show("The size of the design layer does not exactly match the cut/fill layer. It's probably not critical but it shouldn't have happened. The bozo who wrote this code would be interested in understanding how it happened. Please contact someone at support.example and send them this project file so they can sort it out.", "This is odd");
            }
            // Rebuilds FileSizeBlob from the new grids, now at the new pixel size.
            checkFileSize();
        }
    }
}
