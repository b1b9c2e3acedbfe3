/*
 * Unlock kinds and states; NotFound is -1, and the other states are distinct powers of two.
 */
namespace UnlockLib
{
	public enum UnlockTypes
	{
		Sale = 0,
		Demo = 1
	}

	public enum UnlockState
	{
		NotFound = -1,
		Unclaimed = 1,
		Claimed = 4,
		Revoked = 16,
		Cancelled = 64,
		Upgraded = 256
	}

}
