/*
 * Byte-sized degree notations for imported coordinates, four values starting from DD as 0.
 */
namespace CommonLib.HelperCode {
	public enum ImportDegreesFormat : byte {
		DD,
		DM,
		DMS,
		TopconDMS
	}
}
