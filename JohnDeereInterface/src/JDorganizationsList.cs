/*
 * Deserialization target for a JSON object whose "organizations" array becomes a list of
 * organization items.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace JohnDeereInterface
{
    public class JDorganizations : JdDataType
    {
        [JsonProperty(PropertyName = "organizations")]
        public List<JdOrganizationItem> Organizations { get; set; }
    }    
}
