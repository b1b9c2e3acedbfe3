/*
 * Describes the JSON form of a file record for Newtonsoft.Json, binding each property to its key
 * with a JsonProperty attribute. It layers file metadata on the fields inherited from
 * JdItemWithId: timing, size, origin, descriptive text, and several yes-or-no state flags.
 */
using System;

namespace JohnDeereInterface.Jd.JdStructures
{
    public class JdFileItem : JdItemWithId
    {
        /// <summary>
        /// Both timestamps stay as raw strings, so any date parsing or comparison is left to the
        /// code that reads them.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "createdTime")]
        public string CreatedTime { get; set; }


        [Newtonsoft.Json.JsonProperty(PropertyName = "modifiedTime")]
        public string ModifiedTime { get; set; }


        /// <summary>
        /// A long holds values beyond int's limit of 2,147,483,647.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "nativeSize")]
        public long NativeSize { get; set; }


        [Newtonsoft.Json.JsonProperty(PropertyName = "source")]
        public string Source { get; set; }


        [Newtonsoft.Json.JsonProperty(PropertyName = "new")]
        public bool New { get; set; }


        [Newtonsoft.Json.JsonProperty(PropertyName = "transferPending")]
        public bool TransferPending { get; set; }


        [Newtonsoft.Json.JsonProperty(PropertyName = "shared")]
        public bool Shared { get; set; }


        [Newtonsoft.Json.JsonProperty(PropertyName = "archived")]
        public bool Archived { get; set; }


        /// <summary>
        /// Unlike the boolean Shared flag, this value is read as text rather than as true or false.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "visibleViaShare")]
        public string VisibleViaShare { get; set; }


        [Newtonsoft.Json.JsonProperty(PropertyName = "status")]
        public string Status { get; set; }


        [Newtonsoft.Json.JsonProperty(PropertyName = "format")]
        public string Format { get; set; }


        [Newtonsoft.Json.JsonProperty(PropertyName = "manufacturer")]
        public string Manufacturer { get; set; }


        [Newtonsoft.Json.JsonProperty(PropertyName = "type")]
        public string Type { get; set; }
    }
}
