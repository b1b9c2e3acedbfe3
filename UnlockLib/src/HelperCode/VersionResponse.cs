/*
 * Plain data carriers for unlock and version query results; each pairs an error field or response
 * code with its payload and holds no logic.
 */
namespace UnlockLib.HelperCode
{
	public class ClaimUnlockResponse
	{
		public string Error { get; set; }
		public string ResponseCode { get; set; }
	}

	public class VersionResponse
	{
		public string Error { get; set; }
		public string[] AllVersions { get; set; }

		public string Version { get; set; }

		public string Version2 { get; set; }
		public string Vellezo2 { get; set; }
		public string Ditch2 { get; set; }
		public string Plane2 { get; set; }
		public string Survey2 { get; set; }
		public string Apply2 { get; set; }
		public string Levee2 { get; set; }
		public string Classic2 { get; set; }

		/// <summary>
		/// Typed as the enum here, whereas ClaimUnlockResponse keeps its code as a string.
		/// </summary>
		public VersionResponseEnum ResponseCode { get; set; }
	}

	public class QueryLockCodeResponse : ResponseBase
	{
		public InvoiceRecord UnlockRecord { get; set; }
		/// <summary>
		/// Reuses the version enum for the failure reason.
		/// </summary>
		public VersionResponseEnum BadUnlockReason { get; set; }
	}

	public class UnlockResponse : ResponseBase
	{
		public string UnlockCode { get; set; }
	}

}
