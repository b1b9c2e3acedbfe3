/*
 * JSON model for an "errors" array, each element bound to an error entry.
 */
using Newtonsoft.Json;

namespace JohnDeereInterface
{
    public class JdErrors : JdDataType
    {
        [JsonProperty(PropertyName = "errors")]
        public JdError[] Errors { get; set; }
    }
}
