namespace CommonLib.HelperCode {
	/// <summary>
	/// This enum describes the different types of FieldLevelII import (or logged) data.
	/// </summary>
	public enum FieldLevelIITypes {
		/// <summary>
		/// FMX = 0 is the default.
		/// </summary>
		FMX,
		TMX,
		CutFill,
		Design,
		FieldLevelIIPlusDesignMachineControl
	}
}
