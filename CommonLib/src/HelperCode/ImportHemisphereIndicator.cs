/*
 * How imported coordinates mark the hemisphere: by sign, by a leading or trailing E/N/W/S, or from
 * a column.
 */
namespace CommonLib.HelperCode {
	public enum ImportHemisphereIndicator : byte {
		Sign,
		PrependedENWS,
		AppendedENWS,
		FromColumn
	}
}
