/*
 * Job states with explicit numbers, because Job stores the status as an integer.
 */
namespace MyJdApi.Desktop.Structures
{
    public enum JobStatus
    {
        Failed = 0,
        Created = 1,
        Completed = 2,
        NoData = 3,
        Downloaded = 5,
        Deleted = 99,
    }
}
