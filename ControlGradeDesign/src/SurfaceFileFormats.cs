/*
 * Identifies surface file formats by number, from 0 to 26, covering grids, point lists and meshes.
 */
namespace ControlGradeDesign
{
    public enum SurfaceFileFormats
    {
        Dem = 0,
        Srtm1 = 1,
        Srtm3 = 2,
        Srtm30 = 3,
        SrtmPoints = 4,
        Xyz = 5,
        DxfGriddedPoints = 6,
        /// <summary>
        /// These values differ from ExportFileType's, where Dxf3dFaces is 5 and Ezigrade is 4, so
        /// the two enums do not convert by cast.
        /// </summary>
        Dxf3dFaces = 7,
        DxfPolyFaceMesh = 8,
        Grd = 9,
        EsriAscii = 10,
        UkLidar = 11,
        Las = 12,
        Tordara = 13,
        Tci = 14,
        TciSurvey = 15,
        FieldLevelII = 16,
        CsvPoints = 17,
        ShpPoints = 18,
        ADAPT = 19,
        Rcd = 20,
        SwmRcd = 21,
        TrimbleMultiPlane = 22,
        TrimbleFieldLevelXml = 23,
        JsonGrid = 24,
        LandXMLSurfaces = 25,
        Ezigrade = 26
    }
}
