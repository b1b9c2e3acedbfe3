/*
 * Named item with a latitude and longitude bounding box; these properties have no JsonProperty
 * attributes and bind by their own names.
 */
using Newtonsoft.Json;

namespace JohnDeereInterface
{
    public class JdMapExtentItem : JdItem
    {
        public double minimumLatitude { get; set; }

        public double maximumLatitude { get; set; }

        public double minimumLongitude { get; set; }

        public double maximumLongitude { get; set; }
    }
}
