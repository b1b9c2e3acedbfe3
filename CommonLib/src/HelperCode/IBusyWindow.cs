/*
 * Contract for a window exposing a settable BusyStatus for busy indication.
 */
namespace CommonLib.HelperCode {

	public interface IBusyWindow {
		BusyStatus BusyIndicationStatus { get; set; }
	}

}
