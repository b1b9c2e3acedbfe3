/*
 * Byte-sized area unit choice: hectares are 0 and acres are 1.
 */
using System.ComponentModel;
namespace CommonLib.HelperCode {
	public enum AreaTypes : byte {
		[Description("Hectares and Square Meters")]
		Hectares = 0,

		[Description("Acres and Square Feet")]
		Acres = 1
	}
}
