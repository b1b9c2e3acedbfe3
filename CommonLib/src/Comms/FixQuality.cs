/*
 * GPS fix quality codes: NoFix through Simulated are numbered 0 to 8, and Unknown is -1. All but
 * Unknown, Estimated and Simulated carry a Description label for display.
 */
using CommonLib.HelperCode;
using System.ComponentModel;

namespace CommonLib.Comms {
	/// <summary>
	/// Real-time GPS measurement confidence
	/// </summary>
	public enum FixQuality : int {
		Unknown = -1,
		[Description("No fix")]
		NoFix = 0,

		[Description("GPS Only")]
		GpsFix = 1,

		[Description("DGPS")]
		DifferentialGpsFix = 2,

		[Description("Pulse-per-sec")]
		PulsePerSecond = 3,

		[Description("RTK")]
		FixedRealTimeKinematic = 4,

		[Description("Float-RTK")]
		FloatRealTimeKinematic = 5,

		Estimated = 6,

		[Description("Manual")]
		ManualInput = 7,

		Simulated = 8,
	}
}
