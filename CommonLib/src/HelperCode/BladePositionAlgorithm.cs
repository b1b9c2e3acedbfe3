using System.ComponentModel;

namespace CommonLib.HelperCode {
	/// <summary>
	/// Defines which left/right blade position to use to compute the cut / fill in a
	/// directional global best fit.  The glove and least squares algorithms basically
	/// gloves the plane fit onto the uneven surface.  The remaining algorithms use
	/// just the average blade width (from the wide antenna
	/// positioning on the dozer), and give full weight to either the left or right blade
	/// readings.
	/// </summary>
	public enum BladePositionAlgorithm {
		[Description("Average")]
		LeastSquares, //!!!IMPORTANT NOTE: Never renumber these, since an int is read from setup files for them.  Always append to the list!

		[Description("Snap fit")]
		Glove,

		[Description("Average, on top")]
		Average,

		[Description("Track left")]
		TrackLeft,

		[Description("Track right")]
		TrackRight,

		[Description("Single point")]
		SinglePoint,

		[Description("Classic")]
		Classic,
	};
}
