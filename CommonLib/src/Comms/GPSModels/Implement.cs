/*
 * Identifies the tractor and up to three implements, with iGrade at -1.
 */
namespace CommonLib.Comms.GPSModels {
	public enum Implement : int {
		iGrade = -1,
		Tractor = 0,
		Implement1 = 1,
		Implement2 = 2,
		Implement3 = 3
	}
}
