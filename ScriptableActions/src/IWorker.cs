/*
 * Lets running work check for pending cancellation, report percentage progress with a state
 * object, and hold a result.
 */
namespace ScriptableActions
{
    public interface IWorker
    {
        bool CancellationPending { get; }
        void ReportProgress(int percentageComplete, object userState);
        object Result { get; set; }
    }
}
