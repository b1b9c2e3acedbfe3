/*
 * JSON model of an email address: its "value" string plus an array of links.
 */
using Newtonsoft.Json;

namespace JohnDeereInterface
{
    public class JdEmailAddress : JdDataType
    {
        [JsonProperty(PropertyName = "value")]
        public string Value { get; set; }

        [JsonProperty(PropertyName = "links")]
        public JdLink[] Links { get; set; }
    }	
}
