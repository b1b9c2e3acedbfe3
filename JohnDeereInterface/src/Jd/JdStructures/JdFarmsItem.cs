/*
 * Holds the farm list nested under a field's "farms" key and leaves any other attributes as an
 * untyped object.
 */
using System.Collections.Generic;

namespace JohnDeereInterface.Jd.JdStructures
{
    public class JdFarmsItem : JdItemWithId
    {
        [Newtonsoft.Json.JsonProperty(PropertyName = "farms")]
        public List<JdFarmItem> Farms { get; set; }


        [Newtonsoft.Json.JsonProperty(PropertyName = "otherAttributes")]
        public object OtherAttributes { get; set; }
    }
}
