/*
 * Download states from None through Finished or Failed, in the same order as ProcessStates.
 */
namespace CommonLib.HelperCode
{
    public enum DownloadStates
    {
        None,
        Pending,
        InProcess,
        Paused,
        Cancelled,
        Finished,
        Failed
    }
}
