/*
 * Holds contour statistics options and text as properties, each setter passing its backing field
 * by reference to setValue inherited from NotifyPropertyChanged. There are five nullable string
 * properties and five value-typed settings.
 */
using CommonLib.HelperCode;

namespace ControlOverlays.ContoursTool.ContourModels
{
    public class ContoursStats : NotifyPropertyChanged
    {
        /// <summary>
        /// Until a setter runs, sample distance is 20.0, the tab delimiter flag is on and the
        /// compaction ratio is 1; the units and hydraulics flags start false.
        /// </summary>
        private double _sampleDistance = 20.0;
        private bool _useTabDelimiter = true;
        /// <summary>
        /// The text fields start null, so code reading them must allow for no text having been set.
        /// </summary>
        private string? _cutFillText;
        private string? _waterText;
        private string? _controlPointText;
        private string? _interpolatedPointText;
        private string? _sectionShapesText;
        private bool _showUnits;
        private bool _includeHydraulics;
        private double _compactionRatio = 1;

        public string? CutFillText
        {
            get => _cutFillText;
            set => setValue(ref _cutFillText, value);
        }

        public string? WaterText
        {
            get => _waterText;
            set => setValue(ref _waterText, value);
        }


        public string? ControlPointText
        {
            get => _controlPointText;
            set => setValue(ref _controlPointText, value);
        }

        public string? InterpolatedPointText
        {
            get => _interpolatedPointText;
            set => setValue(ref _interpolatedPointText, value);
        }

        public string? SectionShapesText
        {
            get => _sectionShapesText;
            set => setValue(ref _sectionShapesText, value);
        }

        public double SampleDistance
        {
            get => _sampleDistance;
            set => setValue(ref _sampleDistance, value);
        }

        public bool UseTabDelimiter
        {
            get => _useTabDelimiter;
            set => setValue(ref _useTabDelimiter, value);
        }


        public bool ShowUnits
        {
            get => _showUnits;
            set => setValue(ref _showUnits, value);
        }

        public bool IncludeHydraulics
        {
            get => _includeHydraulics;
            set => setValue(ref _includeHydraulics, value);
        }

        public double CompactionRatio
        {
            get => _compactionRatio;
            set => setValue(ref _compactionRatio, value);
        }
    }
}
