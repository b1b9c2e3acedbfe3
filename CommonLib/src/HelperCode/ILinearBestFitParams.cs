/*
 * Best-fit parameters: a settable R2 value and a ToMapMathString text form.
 */
namespace CommonLib.HelperCode {
	public interface ILinearBestFitParams {
		double R2 { get; set; }

		string ToMapMathString();
	}
}
