/*
 * Byte-sized curve export sources: drain 10, marker 20, levee 30.
 */
using System.ComponentModel;

namespace CommonLib.HelperCode {

	public enum CurveExportSource : byte {

		[Description("Drain")]
		Drain = 10,

		[Description("Marker")]
		Marker = 20,

		[Description("Levee")]
		Levee = 30
	}
}
