/*
 * Maps a field record. Its farms and clients arrive as wrapper objects that hold lists, while its
 * boundaries come as a direct list of boundary items.
 */
using System.Collections.Generic;

namespace JohnDeereInterface.Jd.JdStructures
{
    public class JdFieldItem : JdItemWithId
    {
        [Newtonsoft.Json.JsonProperty(PropertyName = "farms")]
        public JdFarmsItem Farms { get; set; }



        [Newtonsoft.Json.JsonProperty(PropertyName = "clients")]
        public JdClientsItem Clients { get; set; }



        [Newtonsoft.Json.JsonProperty(PropertyName = "boundaries")]
        public List<JdBoundaryItem> Boundaries { get; set; }
    }
}
