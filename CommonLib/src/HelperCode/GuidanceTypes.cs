/*
 * How a guidance line is defined: two points, or one point plus a heading.
 */
using System.ComponentModel;

namespace CommonLib.HelperCode {
	public enum GuidanceTypes {
		[Description("Point A + Point B")]
		AB,

		[Description("Point A + Heading")]
		Heading
	}
}
