/*
 * Generic clone contract whose Clone returns T rather than object.
 */
namespace CommonLib.HelperCode {

	public interface ICloneable<T> {
		T Clone();
	}

}
