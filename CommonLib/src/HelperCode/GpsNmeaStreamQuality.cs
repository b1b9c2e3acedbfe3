namespace CommonLib.HelperCode {
	/// <summary>
	/// This enum is used to determine roughly the various types of GPS NMEA stream that a COM can recieve.  As
	/// an example, 1/3 of the analog cables seems incapable of carrying a RTK correctly, although NMEA is visible.
	/// </summary>
	public enum GpsNmeaStreamQuality {
		/// <summary>
		/// Ranked by increasing evidence, so a higher value means a better stream and values can be
		/// compared with &gt; or &lt;.
		/// </summary>
		Untested = 0,
		AccessDenied = 10,
		Silent = 20,
		HasData = 30,
		HasASCII = 100,
		HasNMEA = 400,
		HasGGA = 700,
		HasRTK = 1000
	}
}
