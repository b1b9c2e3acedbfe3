/*
 * Internal field operation kinds with lowercase names, so ToString returns lowercase text.
 */
namespace CommonLib.HelperCode {
	///https://developer.deere.com/devportal/desktop/apps/en-US/usersguide/Model/Field%20Operations.htm#Int/ParentFieldOperation.htm
	internal enum JdFieldOperationTypes {
		application,
		harvest,
		seeding,
		tillage
	}
}
