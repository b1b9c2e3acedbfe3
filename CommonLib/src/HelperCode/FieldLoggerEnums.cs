namespace CommonLib.HelperCode {
	/// <summary>
	/// This enum decides which of the field logger wizard steps are being used to collect data
	/// </summary>
	public enum FieldLoggerLoggingType { //saving in .kssx, do not renumber!  ALWAYS APPEND
		None = 0,
		ElevationOnly = 1,
		DualEm1S = 2,
		DualEm21S = 3,
		GeonicsEM38MK2 = 4,
		DepthSounder = 5
	}

	/// <summary>
	/// This enum decides which of the field logger wizard steps are being used to collect data
	/// </summary>
	public enum FieldLoggerWizardSteps {
		/// <summary>
		/// Explicit step order starting at 0.
		/// </summary>
		Introduction = 0,
		ChooseBoundary = 1,
		CollectData = 2
	}
}
