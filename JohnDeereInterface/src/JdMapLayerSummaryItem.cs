/*
 * JSON model summarizing a map layer: title, text, name and value metadata pairs, creation and
 * modification times, and a list of full map layer items.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace JohnDeereInterface
{
    public class JdMapLayerSummaryItem : JdItem
    {
        public string title { get; set; }
        public string text { get; set; }
        public List<Metadata> metadata { get; set; }
        public string value { get; set; }
        /// <summary>
        /// If the JSON omits these dates, they keep the default DateTime.MinValue.
        /// </summary>
        public DateTime dateCreated { get; set; }
        public DateTime lastModifiedDate { get; set; }
        public List<JdMapLayerItem> mapLayers { get; set; }

        public class Metadata
        {
            public string name { get; set; }

            public string value { get; set; }
        }
    }
}
