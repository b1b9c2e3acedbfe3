/*
 * Base class that gives every derived JSON model the "@type" property.
 */
using Newtonsoft.Json;

namespace JohnDeereInterface
{
    public class JdDataType
    {
        [JsonProperty(PropertyName = "@type")]
        public string type { get; set; }
    }
}
