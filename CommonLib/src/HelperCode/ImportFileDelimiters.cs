namespace CommonLib.HelperCode {
	/// <summary>
	/// Implicit byte values depend on order, so Tab is 0.
	/// </summary>
	public enum ImportFileDelimiters : byte {
		/*IF YOU ADD A DELIMITER HERE - make sure you adjust the logic in the name space, this was an enum but, it can't read .xml import settings */
		Tab,

		Semicolon,

		Comma,

		Space
	}
}
