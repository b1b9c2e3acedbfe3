/*
 * Unsigned GPS error and warning codes. Values under 1000 flag missing receivers, bad fixes, or an
 * invalid altitude or zone. Values from 1010 up flag stale data, high VDOP and satellite fix.
 */
namespace CommonLib.Comms {
	public enum GPSErrorsAndWarnings : uint {
		NoGPSSeen = 9u,
		InactivePrimaryGPS = 10u,
		GLL2MessagesWithoutGPGGA2 = 19u,
		InactiveSecondaryGPSWhenConfiguredWithParelellReceivers = 29u,
		InactiveSecondaryGPS = 30u,
		InactiveRTK = 40u,
		BadGPSFix = 50u,
		BadSecondaryGPSFix = 51u,
		InvalidAltidude = 70u,
		InvalidSecondaryAltidude = 71u,
		InvalidAltAltidude = 72u,
		InvalidZone = 90u,
		OldRTK = 1010u,
		OldGPS = 1020u,
		VDOPHigh = 1030u,
		SateliteFix = 1040u
	}
}
