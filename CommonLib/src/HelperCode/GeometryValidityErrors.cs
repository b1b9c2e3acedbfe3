/*
 * Reasons a geometry fails validity checks. Every value except None carries a Description label
 * for display.
 */
namespace CommonLib.HelperCode
{
     public enum GeometryValidityErrors
        {
            /// <summary>
            /// None is zero, so an unassigned field of this type reads as no error.
            /// </summary>
            None = 0,
            [System.ComponentModel.Description("Self intersection")]
            SelfIntersection = 1,
            [System.ComponentModel.Description("Overlap")]
            Overlap = 2,
            [System.ComponentModel.Description("Internal ring")]
            InternalRing = 3,
            [System.ComponentModel.Description("Winding")]
            Winding = 4,
            [System.ComponentModel.Description("Invalid points")]
            InvalidPoints = 5,
            [System.ComponentModel.Description("Empty polygon")]
            EmptyPolygon = 6,
        };
}
