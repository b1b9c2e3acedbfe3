/*
 * Coordinate system of imported data: WGS84 is 0, UTM is 1.
 */
namespace CommonLib.HelperCode {
	public enum ImportCoordinateType : byte {
		WGS84,
		UTM
	}
}
