/*
 * Turns a JSON collection response into a typed page. The string constructor of JdCollectionPage
 * hands the text to CollectionPageDeserializer. The deserializer reads the top-level "values",
 * "links" and "total" members, maps the links by relation, and builds a page through the
 * field-by-field constructor. The string constructor then copies that page's fields. The type
 * argument E is passed on as T, so it must be the element type of the "values" array.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace JohnDeereInterface
{
    public class JdCollectionPage<E>
    {
        [JsonProperty(PropertyName = "totalSize")]
        public int totalSize { get; set; }

        [JsonProperty(PropertyName = "nextPage")]
        public string nextPage { get; set; }

        [JsonProperty(PropertyName = "prevPage")]
        public string prevPage { get; set; }

        [JsonProperty(PropertyName = "self")]
        public string self { get; set; }

        [JsonProperty(PropertyName = "page")]
        public List<E> page { get; set; }

        public JdCollectionPage(List<E> page, string self, string nextPage, string prevPage, int totalSize )
        {
            this.page = page;
            this.totalSize = totalSize;
            this.nextPage = nextPage;
            this.prevPage = prevPage;
            this.self = self;
        }

        /// <summary>
        /// Builds a temporary page through the deserializer and copies its five members into this
        /// one. Malformed JSON, or a response whose links lack "self", throws here.
        /// </summary>
        public JdCollectionPage(string json)
        {
            CollectionPageDeserializer deserializer = new CollectionPageDeserializer();
            JdCollectionPage<E> csa = deserializer.deserialize<E>(json);

            page = csa.page;
            totalSize = csa.totalSize;
            nextPage = csa.nextPage;
            prevPage = csa.prevPage;
            self = csa.self;
        }
    }

    class CollectionPageDeserializer
    {
        public JdCollectionPage<T> deserialize<T>( string s )
        {
            List<T> parsedObject = new List<T>();
            List<JdLink> parsedLinks = new List<JdLink>();
            int total = 0;

            // Each top-level value is turned back into text with ToString and parsed again in the
            // switch. Members other than values, links and total are dropped.
            Dictionary<string, object> dictObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(s);
            s = null;
            // Takes and removes the first remaining entry on each pass until the dictionary is
            // empty, so every key is visited once. "values" replaces the list, while "links"
            // appends to it.
            while (dictObj.Count > 0)
            {
                var keyVal = dictObj.ElementAt(0);
                string key = keyVal.Key;
                string value = keyVal.Value.ToString();

                dictObj.Remove(key);
                
                switch( key )
                {
                    case "values":
                        parsedObject = JsonConvert.DeserializeObject<List<T>>(value);
                        System.Console.WriteLine("done");
                        break;
                    case "links":
                        parsedLinks.AddRange(JsonConvert.DeserializeObject<List<JdLink>>(value));
                        break;
                    case "total":
                        total = JsonConvert.DeserializeObject<int>(value);
                        break;
                    default:
                        break;
                }
            }

            var links = JdLink.ListToDictionary(parsedLinks);

            // A "self" link is required, or the indexer throws KeyNotFoundException. The
            // "nextPage" and "previousPage" relations are optional and become null when absent.
            JdCollectionPage<T> re = new JdCollectionPage<T>(
                parsedObject,
                links["self"],
                links.ContainsKey("nextPage") ? links["nextPage"] : null,
                links.ContainsKey("previousPage") ? links["previousPage"] : null,
                total);

            return re;
        } 
    }
}
