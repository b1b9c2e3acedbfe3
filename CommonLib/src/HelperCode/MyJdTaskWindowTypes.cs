/*
 * Byte-sized task window kinds: two imports (10 and 20) and three uploads (30 to 50), each with a
 * Description label.
 */
using System.ComponentModel;

namespace CommonLib.HelperCode {
	public enum MyJdTaskWindowTypes : byte {
		[Description("Import Layer")]
		ImportLayer = 10,

		[Description("Import Overlay")]
		ImportOverlay = 20,

		[Description("Upload Layer")]
		UploadLayer = 30,

		[Description("Upload Curve")]
		UploadCurve = 40,

		[Description("Upload Shapefile")]
		UploadShapefile = 50,
	}
}
