/*
 * Process states with the same members and order as DownloadStates, so their numbers match.
 */
namespace CommonLib.HelperCode {

	public enum ProcessStates {
		None,
		Pending,
		InProcess,
		Paused,
		Cancelled,
		Finished,
		Failed
	}
}
