using System.Windows;
using CommonLib.HelperCode;
using GradeDesignProjectVariables;

namespace ControlGradeDesign
{
    /// <summary>
    /// Options of a printed map: page size and margins, how the map extent is chosen, which
    /// statistics pages and legend are printed, and the project and global print texts.
    /// </summary>
    public class MapPrintSettings : NotifyPropertyChanged
    {
        private double _pageWidth;
        public double PageWidth { get => _pageWidth; set => setValue(ref _pageWidth, value); }

        private double _pageHeight;
        public double PageHeight { get => _pageHeight; set => setValue(ref _pageHeight, value); }

        private Thickness _margin;
        public Thickness Margin { get => _margin; set => setValue(ref _margin, value); }

        private MapExtentMode _mapExtentMode;
        public MapExtentMode MapExtentMode { get => _mapExtentMode; set => setValue(ref _mapExtentMode, value); }

        /// <summary>The map view when printing started, used with MapExtentMode.ViewExtent.</summary>
        private Rect _sourceViewExtent;
        public Rect SourceViewExtent { get => _sourceViewExtent; set => setValue(ref _sourceViewExtent, value); }

        /// <summary>Factor on the full extent, used with MapExtentMode.Scale.</summary>
        private double _scale = 1;
        public double Scale { get => _scale; set => setValue(ref _scale, value); }

        private bool _printStatistics;
        public bool PrintStatistics { get => _printStatistics; set => setValue(ref _printStatistics, value); }

        private bool _printBoundaryStatistics;
        public bool PrintBoundaryStatistics { get => _printBoundaryStatistics; set => setValue(ref _printBoundaryStatistics, value); }

        private bool _printRegionStatistics;
        public bool PrintRegionStatistics { get => _printRegionStatistics; set => setValue(ref _printRegionStatistics, value); }

        private bool _printRegionPartStatistics;
        public bool PrintRegionPartStatistics { get => _printRegionPartStatistics; set => setValue(ref _printRegionPartStatistics, value); }

        /// <summary>True when there are active design and existing surfaces to compare.</summary>
        private bool _isEnableStatistics;
        public bool IsEnableStatistics { get => _isEnableStatistics; set => setValue(ref _isEnableStatistics, value); }

        private bool _showColorRangeIndex;
        public bool ShowColorRangeIndex { get => _showColorRangeIndex; set => setValue(ref _showColorRangeIndex, value); }

        private bool _useDiscreteColor;
        public bool UseDiscreteColor { get => _useDiscreteColor; set => setValue(ref _useDiscreteColor, value); }

        private PrintVariables _printVariables;
        public PrintVariables PrintVariables { get => _printVariables; set => setValue(ref _printVariables, value); }

        private PrintVariables _printVariablesGlobal;
        public PrintVariables PrintVariablesGlobal { get => _printVariablesGlobal; set => setValue(ref _printVariablesGlobal, value); }
    }
}
