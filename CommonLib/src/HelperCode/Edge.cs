/*
 * Edges named by compass side, numbered as in Direction from East 0 to South 3.
 */
namespace CommonLib.HelperCode {
	public enum Edge : int {
		East = 0, North = 1, West = 2, South = 3
	}
}
