/*
 * Changing event using HelperCode's own (name, old, new) delegate, which takes precedence over
 * System.ComponentModel's delegate of the same name.
 */
using System.ComponentModel;

namespace CommonLib.HelperCode {
	public interface INotifyPropertyChanging {
		event PropertyChangingEventHandler PropertyChanging;
	}
}
