using NGettext.Wpf;

namespace CommonLib.Comms.GPSModels {

	/// <summary>
	/// This is a POCO class to ensure gettext translates the enumerations in the Implement enum.
	/// Internal purposes only
	/// </summary>
	internal class ImplementTranslations {
		/// <summary>
		/// Never called; the string literals are here only so that gettext extraction picks up the
		/// enum display names.
		/// </summary>
		private ImplementTranslations() {
			Translation._("Tractor");
			Translation._("Implement 1");
			Translation._("Implement 2");
			Translation._("Implement 3");
		}
	}
}
