/*
 * Lists the kinds of scoped coordinate system: latitude/longitude, UTM, or a system chosen by
 * name.
 */
namespace ControlGradeDesign.Windows
{
    public enum ScopedCoordinateSystemTypes
    {
        LatLon = 0,
        Utm = 1,
        NamedSystem = 2
    }
}
