/*
 * Display themes with fixed int values: Day 0, Night 1, HighContrast 2.
 */
namespace CommonLib.HelperCode {
	public enum DisplayThemes : int {
		Day = 0,
		Night = 1,
		HighContrast = 2
	}
}
