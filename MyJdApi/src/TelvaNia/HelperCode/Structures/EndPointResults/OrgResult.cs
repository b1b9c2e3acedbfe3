/*
 * Organisation response that returns the Org and a list of jobs, plus Error.
 */
using MyJdApi.Desktop.Structures;
using System.Collections.Generic;

namespace TelvaNia.HelperCode.Structures.EndPointResults
{
    public class OrgResult : Result
    {
        public Org Org;

        public List<Job> Jobs;
    }
}
