/*
 * Failure reasons, each a distinct power of two, though not marked Flags.
 */
namespace UnlockLib.HelperCode
{
	public enum VersionResponseEnum
	{
		OtherPCClaimed = 8,
		Revoked = 32,
		Cancelled = 128,
		NotFound = 512,
	}

}
