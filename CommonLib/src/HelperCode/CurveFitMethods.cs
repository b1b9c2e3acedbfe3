/*
 * Curve fit models numbered implicitly, from None as 0 to Power as 6.
 */
namespace CommonLib.HelperCode {

	public enum CurveFitMethods : int {
		None, StraightLine, Polynomial, Exponential, WeightedExponential, Logarithmic, Power
	}

}
