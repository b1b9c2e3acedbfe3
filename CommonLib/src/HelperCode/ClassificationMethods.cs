/*
 * Data classification methods with explicit int values 0 to 8.
 */
namespace CommonLib.HelperCode {
	public enum ClassificationMethods : int {
		None = 0,
		StdDev = 1,
		EqualInterval = 2,
		SetBreaks = 3,
		EqualArea = 4,
		Custom = 5,
		EqualCount = 6,
		FromDefFile = 7,
		Jenks = 8
	}
}
