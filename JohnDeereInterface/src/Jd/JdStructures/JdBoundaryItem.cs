/*
 * Describes the JSON shape of a boundary record for Newtonsoft.Json, with each property bound to
 * its JSON key by a JsonProperty attribute. The geometry nests downward: a boundary holds
 * multipolygons, each multipolygon holds rings, and each ring holds an ordered list of latitude
 * and longitude points. A separate extent gives two corner points, and two Area values carry sizes
 * with their units.
 */
using System.Collections.Generic;

namespace JohnDeereInterface.Jd.JdStructures
{
    public class JdBoundaryItem : JdItemWithId
    {
        [Newtonsoft.Json.JsonProperty(PropertyName = "sourceType")]
        public string SourceType { get; set; }


        /// <summary>
        /// This is kept as a string, so the timestamp text passes through without any date parsing.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "modifiedTime")]
        public string ModifiedTime { get; set; }


        [Newtonsoft.Json.JsonProperty(PropertyName = "active")]
        public bool Active { get; set; }


        [Newtonsoft.Json.JsonProperty(PropertyName = "irrigated")]
        public bool Irrigated { get; set; }


        /// <summary>
        /// The bounds are just two corner Points, not a ring.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "extent")]
        public Extent Extent { get; set; }


        [Newtonsoft.Json.JsonProperty(PropertyName = "multipolygons")]
        public Multipolygon[] Multipolygons { get; set; }


        [Newtonsoft.Json.JsonProperty(PropertyName = "area")]
        public Area Area { get; set; }


        /// <summary>
        /// Area and WorkableArea share one type, and each pairs a number with its own unit string.
        /// Their units must match before the two values can be compared.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "workableArea")]
        public Area WorkableArea { get; set; }
    }

    public class Area : JdDataType
    {
        [Newtonsoft.Json.JsonProperty(PropertyName = "valueAsDouble")]
        public double ValueAsDouble { get; set; }


        [Newtonsoft.Json.JsonProperty(PropertyName = "unit")]
        public string Unit { get; set; }
    }

    public class Extent : JdDataType
    {
        [Newtonsoft.Json.JsonProperty(PropertyName = "topLeft")]
        public Points TopLeft { get; set; }


        [Newtonsoft.Json.JsonProperty(PropertyName = "bottomRight")]
        public Points BottomRight { get; set; }
    }

    public class Points : JdDataType
    {
        [Newtonsoft.Json.JsonProperty(PropertyName = "lat")]
        public double Lat { get; set; }


        [Newtonsoft.Json.JsonProperty(PropertyName = "lon")]
        public double Lon { get; set; }
    }

    public class Rings : JdDataType
    {
        [Newtonsoft.Json.JsonProperty(PropertyName = "passable")]
        public bool Passable { get; set; }


        /// <summary>
        /// The points of a ring keep the order of the JSON array.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "points")]
        public List<Points> Points { get; set; }
    }

    public class Multipolygon : JdDataType
    {
        [Newtonsoft.Json.JsonProperty(PropertyName = "rings")]
        public List<Rings> Rings { get; set; }
    }
}
