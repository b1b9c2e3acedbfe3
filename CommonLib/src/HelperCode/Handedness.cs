/*
 * Side selection: Both is 0, Left is 1, Right is 2.
 */
namespace CommonLib.HelperCode {
	public enum Handedness : int {
		Both = 0, Left = 1, Right = 2
	}
}
