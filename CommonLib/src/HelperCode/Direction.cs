/*
 * Compass directions counterclockwise, from East 0 to South 3, matching Edge.
 */
namespace CommonLib.HelperCode {
	public enum Direction : int {
		East = 0, North = 1, West = 2, South = 3
	}
}
