/*
 * Byte-sized liquid volume units: megaliters 10, liters 20, US gallons 120, acre feet 220.
 */
using System.ComponentModel;

namespace CommonLib.HelperCode {

	public enum LiquidVolumeTypes : byte {
		[Description("Megaliters")]
		MegaLiters = 10,

		Liters = 20,

		[Description("US Gallons")]
		USGallons = 120,

		[Description("Acre Feet")]
		AcreFeet = 220
	}

}
