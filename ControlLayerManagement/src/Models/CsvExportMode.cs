/*
 * Selects the coordinate form used when exporting layer geometry to CSV or shapefiles.
 */
namespace ControlLayerManagement.Models
{
    public enum CsvExportMode
    {
        Utm = 0,
        LatLon = 1,
        NamedCoordinateSystem = 2,
        Grid = 3,
        NormalizedGrid = 4
    }
}
