/*
 * Holds the user's chosen units for area, solid volume, length, water depth and irrigation volume
 * as a serializable object, mostly with explicit defaults.
 */
using CommonLib.HelperCode;
using System;
using System.Xml.Serialization;

namespace ControlGradeDesign.HelperCode
{
    [System.Serializable]
    public class UnitsSettings
    {
        /// <summary>
        /// Has no initializer, so it starts at the enum's default (zero) value.
        /// </summary>
        public AreaTypes AreaType { get; set; }
        public SolidVolumeTypes VolumeType { get; set; } = SolidVolumeTypes.CubicYards;
        public LengthTypes LengthType { get; set; } = LengthTypes.Inches;
        public LengthTypes WaterDepthType { get; set; } = LengthTypes.Millimeters;
        public LiquidVolumeTypes IrrigationVolumeType { get; set; } = LiquidVolumeTypes.MegaLiters;

    }
}
