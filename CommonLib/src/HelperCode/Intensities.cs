/*
 * Four intensity levels, from None 0 to High 3, each with a Description label.
 */
using System.ComponentModel;

namespace CommonLib.HelperCode {
	public enum Intensities : int {
		[Description("None")]
		None = 0,

		[Description("Low")]
		Low = 1,

		[Description("Medium")]
		Medium = 2,

		[Description("High")]
		High = 3
	}
}
