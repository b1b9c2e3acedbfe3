/*
 * Morph modes with explicit int values, from None 0 to Formula 5.
 */
namespace CommonLib.HelperCode {
	public enum MorphTypes : int {
		None = 0,
		SingleZoneAroundMean = 1,
		SingleZoneAroundMode = 2,
		Classified = 3,
		LowMediumHighClasses = 4,
		Formula = 5
	}

}
