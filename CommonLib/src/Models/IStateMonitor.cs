namespace CommonLib.Models
{
    /// <summary>
    /// Something that tracks whether it has unsaved changes.
    /// </summary>
    public interface IStateMonitor
    {
        bool IsModified { get; }

        /// <summary>
        /// While true, SetModifiedFlag leaves IsModified as it is.
        /// </summary>
        bool IgnoreIsModifiedChanges { get; set; }

        void SetModifiedFlag();

        void ResetModifiedFlag();
    }
}
