/*
 * Wraps the client list found under a field's "clients" key and keeps any other attributes as an
 * untyped object.
 */
using System.Collections.Generic;

namespace JohnDeereInterface.Jd.JdStructures
{
    public class JdClientsItem : JdItemWithId
    {
        [Newtonsoft.Json.JsonProperty(PropertyName = "clients")]
        public List<JdClientItem> Clients { get; set; }


        [Newtonsoft.Json.JsonProperty(PropertyName = "otherAttributes")]
        public object OtherAttributes { get; set; }
    }
}
