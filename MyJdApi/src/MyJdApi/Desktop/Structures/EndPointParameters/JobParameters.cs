/*
 * Job request holding the job, a pay flag and the inherited caller token.
 */
using MyJdApi.Desktop.Structures;

namespace MyJdApi.Desktop.Structures.EndPointParameters
{
	public class JobParameters : UserParameters
	{
        public Job Job { get; set; }
        
        public bool PayForIt { get; set; }
    }
}
