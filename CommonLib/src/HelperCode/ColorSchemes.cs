namespace CommonLib.HelperCode {
	public enum ColorSchemes {
		/// <summary>
		/// The members after this one take their values from position, so inserting one shifts
		/// every later scheme.
		/// </summary>
		DefaultThermal = 0, //everything is relative to the DefaultThermal color scheme being the zero -- only affects legacy .xml files.
		GreyScale,
		RedToGreen,
		EsperenceCoast,
		MWK,
		MWNDVI,
		FiveStepThermal,
		AspectGreyscaleNorthernHemisphere,
		AspectGreyscaleSouthernHemisphere
	}
}
