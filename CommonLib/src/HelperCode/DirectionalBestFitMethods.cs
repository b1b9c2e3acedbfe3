/*
 * Directional best fit modes: automatic fit, manual slope or range, or maximum depression fill.
 */
namespace CommonLib.HelperCode {
	public enum DirectionalBestFitMethods : int {
		AutoFit = 0,
		ManualSlope = 1,
		ManualSlopeRange = 2,
		MaximumDepressionFill = 3,
	}
}
