/*
 * Whether an import's UTM zone is set manually or read from a column.
 */
namespace CommonLib.HelperCode {
	public enum ImportUtmZoneChoice : byte {
		Manual,
		FromColumn
	}
}
