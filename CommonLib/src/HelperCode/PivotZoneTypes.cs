/*
 * Pivot zone layouts; RingsAndWedges equals Rings plus Wedges, though the enum has no Flags
 * attribute.
 */
namespace CommonLib.HelperCode {
	public enum PivotZoneTypes : int {
		Outline = 0,
		Rings = 1,
		Wedges = 2,
		RingsAndWedges = 3
	}
}
