/*
 * Extends the named, linked item with an "id" string read from JSON.
 */
using Newtonsoft.Json;

namespace JohnDeereInterface
{
    public class JdItemWithId : JdItem
    {
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }
    }
}
