/*
 * Layout orientation: Horizontal is 0, Vertical is 1.
 */
namespace CommonLib.HelperCode {
	public enum OrientationTypes : int {
		Horizontal = 0,

		Vertical = 1
	}
}
