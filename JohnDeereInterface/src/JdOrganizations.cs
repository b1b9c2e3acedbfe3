/*
 * Declares JSON-mapped types for partnerships, their entries and organizations. JdPartnerships has
 * the same links, values and total members as a paged collection response.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace JohnDeereInterface
{
    public class JdPartnerships : JdDataType
    {
        [JsonProperty(PropertyName = "links")]
        public List<JdLink> Links { get; set; }

        [JsonProperty(PropertyName = "values")]
        public List<JdValueItem> Values { get; set; }

        [JsonProperty(PropertyName = "total")]
        public int Total { get; set; }
    }

    public class JdValueItem
    {
        [JsonProperty(PropertyName = "status")]
        public string Status { get; set; }

        [JsonProperty(PropertyName = "links")]
        public List<JdLink> Links { get; set; }
    }

    public class JdOrganizationItem : JdItemWithId
    {
        /// <summary>
        /// Addresses and partnerships are read as plain strings, not as nested objects.
        /// </summary>
        [JsonProperty(PropertyName = "addresses")]
        public string Addresses { get; set; }

        [JsonProperty(PropertyName = "partnerships")]
        public string Partnerships { get; set; }

        [JsonProperty(PropertyName = "member")]
        public bool Member { get; set; }
    }

}
