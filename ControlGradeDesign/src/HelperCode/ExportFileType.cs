/*
 * Lists the export file formats, numbered from zero, each with a DescriptionAttribute label.
 */
using System.ComponentModel;

namespace ControlGradeDesign.HelperCode
{
    public enum ExportFileType
    {
        /// <summary>
        /// Each label gives a display name, and every entry except ADAPT adds a wildcard file
        /// extension in parentheses.
        /// </summary>
        [Description("SOLRORA Vellezo (*.tci)")]
        TCI = 0,
        [Description("Field Level II for FMX/TMX (*.gps)")]
        DotGPS = 1,
        [Description("SBG SmartProfiler Shapes (*.shp)")]
        SHP = 2,
        [Description("Comma separated values (*.csv)")]
        CSV = 3,
        [Description("Ezigrade (*.ezigrade)")]
        Ezigrade = 4,
        [Description("DXF 3D faces (*.dxf)")]
        Dxf3dFaces = 5,
        [Description("Field level XML (*.xml)")]
        FieldLevelXML = 6,
        [Description("ADAPT")]
        ADAPT = 7
    }
}
