/*
 * iGrade status codes 1, 10, 20 and 30, from Disabled to Enabled.
 */
namespace CommonLib.Comms {
	public enum iGradeStatus : int {
		Disabled = 1,
		ReadyToEnable = 10,
		Active = 20,
		Enabled = 30
	}
}
