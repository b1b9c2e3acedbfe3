/*
 * Lets a type report the Implement value it belongs to.
 */
using CommonLib.Comms.GPSModels;

namespace CommonLib.Comms {
	public interface IHasImplementIndex {
		Implement ImplementIndex { get; }
	}
}
