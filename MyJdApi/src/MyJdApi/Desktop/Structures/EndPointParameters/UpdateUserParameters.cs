/*
 * User update request with the same fields as User; Admin is nullable and Metric defaults to true.
 */
namespace MyJdApi.Desktop.Structures.EndPointParameters
{
    public class UpdateUserParameters : UserParameters
    {
        public string JdUsername { get; set; }
        
        public bool? Admin { get; set; }

        public string OrgId { get; set; }

        public bool Filtered { get; set; }

        public bool Metric { get; set; } = true;
    }
}
