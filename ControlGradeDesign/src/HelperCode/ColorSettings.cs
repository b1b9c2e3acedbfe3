/*
 * Holds display colour choices for cut/fill and surface schemes, a zero cut/fill range and a
 * region line colour, as a serializable object.
 */
using CommonLib.HelperCode;
using System;
using System.Xml.Serialization;
using System.Windows.Media;

namespace ControlGradeDesign.HelperCode
{
    [System.Serializable]
    public class ColorSettings
    {
        public LorvaLioCutFillColorSchemesV2 CutFillColor { get; set; }
        public LorvaLioSurfaceColorSchemesV2 SurfaceColorSchemeV2 { get; set; }
        /// <summary>
        /// Defaults to 0.02 unless a different value is set.
        /// </summary>
        public double ZeroCutFillRange { get; set; } = 0.02;
        public Color RegionLineColor { get; set; } = Colors.Red;
    }
}
