/*
 * Holds the user's chosen unit for each kind of quantity, starting from metric defaults. Each
 * setter goes through the base class's setValue, so bindings to the shared instance hear about a
 * changed unit.
 */
namespace CommonLib.HelperCode
{
    /// <summary>
    /// The units the user has chosen; Units converts to and from them. One shared instance, which
    /// XAML can bind to.
    /// </summary>
    public class MeasurementSettings : NotifyPropertyChanged
    {
        private LengthTypes _lengthType = LengthTypes.Meters;
        private LengthTypes _waterDepthType = LengthTypes.Meters;
        private AreaTypes _areaType = AreaTypes.Hectares;
        private SolidVolumeTypes _solidVolumeType = SolidVolumeTypes.CubicMeters;
        private LiquidVolumeTypes _irrigationVolumeType = LiquidVolumeTypes.MegaLiters;
        private VelocityUnitTypes _velocityUnitType = VelocityUnitTypes.MetersPerSecond;

        /// <summary>
        /// Created once with the class; a MeasurementSettings made with new keeps its own values,
        /// and changes to it do not appear here.
        /// </summary>
        public static MeasurementSettings Instance { get; } = new MeasurementSettings();

        public LengthTypes LengthType { get => _lengthType; set => setValue(ref _lengthType, value); }

        public LengthTypes WaterDepthType { get => _waterDepthType; set => setValue(ref _waterDepthType, value); }

        public AreaTypes AreaType { get => _areaType; set => setValue(ref _areaType, value); }

        public SolidVolumeTypes SolidVolumeType { get => _solidVolumeType; set => setValue(ref _solidVolumeType, value); }

        /// <summary>
        /// Irrigation volumes use the liquid volume types and are chosen apart from
        /// SolidVolumeType.
        /// </summary>
        public LiquidVolumeTypes IrrigationVolumeType { get => _irrigationVolumeType; set => setValue(ref _irrigationVolumeType, value); }

        public VelocityUnitTypes VelocityUnitType { get => _velocityUnitType; set => setValue(ref _velocityUnitType, value); }
    }
}
