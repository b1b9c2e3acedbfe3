/*
 * Option enums for edit mode, curve type, polygon fill, CSV geometry and layer tabs; Bezier
 * carries a display description.
 */
using System.ComponentModel;

namespace ControlOverlays
{
    public enum OverlayEditMode { None, Edit, Create }

    public enum CurveType { Straight, [Description("Bezier/Curved")] Bezier }

    public enum PolygonFillMode { Solid, Hatch, Dots }

    public enum CsvType { Point, Polyline, Polygon}

    public enum LayerTab { Elevation, Boundaries, Regions, Overlays}
}
