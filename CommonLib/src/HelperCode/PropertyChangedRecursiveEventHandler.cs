/*
 * Delegate taking a sender and a single string of property names.
 */
namespace CommonLib.HelperCode {
	public delegate void PropertyChangedRecursiveEventHandler(object sender, string propertyNames);
}
