/*
 * Dirt balancing modes; only VerticalShift and CutsOnly carry Description labels.
 */
using System.ComponentModel;

namespace CommonLib.HelperCode {
	public enum DirtBalancing {
		None,
		DepthOffset,
		[Description("Vertical Shift")] VerticalShift,
		Volumetric,
		[Description("Calculate cuts only")] CutsOnly
	}
}
