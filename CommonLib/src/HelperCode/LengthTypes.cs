/*
 * Byte-sized length units whose values match the same-named InteropLengthUnits members.
 */
namespace CommonLib.HelperCode {
	public enum LengthTypes : byte {
		Millimeters = 1,
		Centimeters = 10,
		Meters = 100,
		Inches = 150,
		Feet = 200
	}
}
