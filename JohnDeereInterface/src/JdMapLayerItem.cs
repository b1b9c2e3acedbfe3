/*
 * JSON model of a map layer: a named item with its bounding extent, a title, a legend of value
 * ranges, a file name and an embedded resource. The nested Legends and LayerResource classes
 * mirror nested JSON objects. None of these members uses a JsonProperty attribute, so Newtonsoft
 * binds each by its own name.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace JohnDeereInterface
{
    public class JdMapLayerItem : JdItem
    {
        public JdMapExtentItem extent { get; set; }

        /// <summary>
        /// A public field rather than a property; Newtonsoft still reads public fields by default.
        /// </summary>
        public string title;

        public Legends legends { get; set; }

        public string filename { get; set; }

        public LayerResource resource { get; set; }

        public class Legends : JdDataType
        {
            public string unitId { get; set; }
            public List<Range> ranges { get; set; }

            /// <summary>
            /// Each range ties a span from minimum to maximum to a label, a hex color and a
            /// percent.
            /// </summary>
            public class Range : JdDataType
            {
                public string label { get; set; }
                public double minimum { get; set; }
                public double maximum { get; set; }
                public string hexColor { get; set; }
                public double percent { get; set; }
            }
        }

        public class LayerResource
        {
            public string mimeType { get; set; }

            public List<Metadata> metadata { get; set; }

            /// <summary>
            /// Holds the layer content as Base64 text, described by mimeType and the metadata
            /// pairs.
            /// </summary>
            public string rawDataBase64 { get; set; }

            public class Metadata
            {
                public string name { get; set; }

                public string value { get; set; }
            }
        }
    }
}
