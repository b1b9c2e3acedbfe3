/*
 * Option enums for elevation grid sources and values, swath distance labels, contour labels and
 * statistics extents.
 */
namespace ControlOverlays.Models
{
    public enum ElevationsGridSourceMode { TopLayer, SelectedLayers, AllLayers }

    public enum SwathDistanceFormat { None, Distance, PlusMinusIndex, LeftRightIndex }

    public enum ElevationsGridValueMode { Elevation, OffsetFromMeanElevation, OffsetFromCenterElevation }
    public enum ContourLabelType { None, Altitude, LineIndex }

    public enum SurfaceStatisticsExtentType { Boundary, Region, RegionPart }
}
