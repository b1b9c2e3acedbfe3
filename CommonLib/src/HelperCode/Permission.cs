/*
 * Byte-sized access levels in ascending order, from Hidden 50 to Enabled 255, the byte maximum.
 */
namespace CommonLib.HelperCode {

	public enum Permission : byte {

		Hidden = 50, Disabled = 100, Enabled = 255

	}

}
