namespace CommonLib.HelperCode {

	public enum PlayStates : int {

		Stop = 0,

		Start = 1,

		/// <summary>
		/// Sent in outgoing commands, so these values must stay fixed.
		/// </summary>
		Pause = 2 //Sets a boolean, but PlayStates is still used in comms e.g. CommandOutgoing, so we never override Stop, just negate it.

	}

}
