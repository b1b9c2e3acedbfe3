/*
 * Exposes an event that reports changed property names as a single string.
 */
namespace CommonLib.HelperCode {
	public interface INotifyPropertyChangedRecursive {
		event PropertyChangedRecursiveEventHandler PropertyChangedRecursive;
	}
}
