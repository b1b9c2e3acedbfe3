namespace CommonLib.HelperCode {

	public enum RedrawableLineTypes : int {

		/// <summary>
		/// Explicit values spaced by 10.
		/// </summary>
		StopLine = 10,

		Region = 20,

		ManualDrain = 30

	}

}
