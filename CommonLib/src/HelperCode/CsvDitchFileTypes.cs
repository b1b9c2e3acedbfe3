/*
 * CSV ditch file kinds: a drain is 20, a marker is 40.
 */
using System.ComponentModel;

namespace CommonLib.HelperCode {
	public enum CsvDitchFileTypes : int {
		[Description("Drain")]
		Drain = 20,

		[Description("Marker")]
		Marker = 40
	}
}
