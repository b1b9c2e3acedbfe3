using System.ComponentModel;

namespace CommonLib.HelperCode {
	/// <summary>
	/// This enum describes the rendering qualities in a general fashion.  Enables better
	/// rendering control in the future if needed.
	/// </summary>
	public enum Quality {
		/// <summary>
		/// Values are numeric budgets that grow with quality, so they can be compared by size.
		/// </summary>
		[Description("Power Saving")]
		PowerSaving = 4000,

		[Description("Low")]
		Low = 20000,

		[Description("Medium")]
		Medium = 50000,

		[Description("High")]
		High = 100000
	}
}
