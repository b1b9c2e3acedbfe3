/*
 * JSON model of one link, with a helper that turns a list of links into a lookup from rel to uri.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace JohnDeereInterface
{
    public class JdLink
    {
        [JsonProperty(PropertyName = "rel")]
        public string Rel { get; set; }

        [JsonProperty(PropertyName = "uri")]
        public string Uri { get; set; }

        [JsonProperty(PropertyName = "followable")]
        public bool Followable { get; set; }

        /// <summary>
        /// This and startDateString carry no JsonProperty attribute, so Newtonsoft binds them by
        /// their property names.
        /// </summary>
        public string fieldOperationType { get; set; }

        public string startDateString { get; set; }

        public static Dictionary<string, string> ListToDictionary(List<JdLink> links)
        {
            var dict = new Dictionary<string, string>();
            foreach (var link in links)
            {
                // Dictionary.Add throws on a null or repeated rel, and a null list throws before
                // any entry is added; links with rels "self" and "owner" give two entries.
                dict.Add(link.Rel, link.Uri);
            }
            return dict;
        }
    }
}
