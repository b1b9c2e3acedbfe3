/*
 * Job response that returns a Job and an Org, plus the inherited Error.
 */
using MyJdApi.Desktop.Structures;

namespace TelvaNia.HelperCode.Structures.EndPointResults
{
    public class JobResult : Result
    {
        public Org Org;
        public Job Job;
    }
}
