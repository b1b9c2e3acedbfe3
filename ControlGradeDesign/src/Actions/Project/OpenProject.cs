using GradeDesignProjectVariables;
using ScriptableActions;

namespace ControlGradeDesign.Actions.Project
{
    /// <summary>
    /// Loads a saved project and reports its progress through the optional worker. The loaded
    /// project is handed back through worker.Result.
    /// </summary>
    public class OpenProject : Action
    {
        static readonly string[] ARGUMENT_NAMES = new[] { "path" };
        string _filename;
        IWorker _worker = null;

        public OpenProject(string path)
        {
            _filename = path;
            _Script = FormatScript(ARGUMENT_NAMES, new object[] { path });
        }

        /// <summary>
        /// Execute the action
        /// </summary>
        /// <returns>true, if the action is completed</returns>
        public override bool Execute()
        {
            return Execute(null);
        }

        /// <summary>
        /// Execute the action
        /// </summary>
        /// <param name="worker">BackgroundWoker instance</param>
        /// <returns>true, if the action is completed</returns>
        public override bool Execute(IWorker worker)
        {
            _worker = worker;
            // Without a worker the load still runs, but no progress or result is reported.
            worker?.ReportProgress(0, "Starting");

            ProjectVariables projectVariables = ProjectVariables.Load(_filename, (s, e) =>
            {
                worker?.ReportProgress(e.ProgressPercentage, e.UserState);
            });

            if (worker != null)
            {
                worker.Result = projectVariables;
                worker.ReportProgress(100, "Complete");
            }

            // The return value is true only when loading produced a project.
            return projectVariables != null;
        }
    }
}
