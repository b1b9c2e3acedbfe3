using System.Windows.Media;
using System.Xml.Serialization;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Instance can be replaced only inside this class. The scheme and range properties raise
    /// change notifications through setValue.
    /// </summary>
    public sealed class ColorSchemeSettings : NotifyPropertyChanged
    {
        /// <summary>
        /// Retrieves the single instance of this class (singleton pattern).
        /// </summary>
        public static ColorSchemeSettings Instance { get; private set; } = new ColorSchemeSettings();

        LorvaLioCutFillColorSchemesV2 _cutFillColorScheme;
        public LorvaLioCutFillColorSchemesV2 CutFillColorScheme
        {
            get { return _cutFillColorScheme; }
            set { setValue(ref _cutFillColorScheme, value, "CutFillColorScheme"); }
        }

        LorvaLioSurfaceColorSchemesV2 _surfaceColorSchemeV2;
        public LorvaLioSurfaceColorSchemesV2 SurfaceColorSchemeV2
        {
            get { return _surfaceColorSchemeV2; }
            set { setValue(ref _surfaceColorSchemeV2, value, "SurfaceColorSchemeV2"); }
        }

        private double _zeroCutFillRange = 0.02;
        public double ZeroCutFillRange
        {
            get => _zeroCutFillRange;
            set
            {
                // Only exactly zero is replaced; negative values and tiny positives such as 0.001
                // are stored as given.
                if (value == 0) // this breaks lorvalio color schemes, so make sure it's always at least a little above zero
                {
                    value = 0.01;
                }
                setValue(ref _zeroCutFillRange, value, "ZeroCutFillRange");
            }
        }

        /// <summary>
        /// A plain auto-property, so setting it raises no property-changed notification, unlike the
        /// properties above.
        /// </summary>
        public Color RegionLineColor { get; set; } = Colors.Red;
    }
}
