/*
 * Common base for named JSON items, adding a "links" list and a "name" to the inherited type.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace JohnDeereInterface
{
    public class JdItem : JdDataType
    {
        [JsonProperty(PropertyName = "links")]
        public List<JdLink> Links { get; set; }

        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }
    }
}
