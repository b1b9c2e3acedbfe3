/*
 * JSON model of one error entry, with every field bound as a string from its camel-case JSON key.
 */
using Newtonsoft.Json;

namespace JohnDeereInterface
{
    public class JdError : JdDataType
    {
        /// <summary>
        /// Read from the "guid" key as plain text; it is not parsed into a System.Guid.
        /// </summary>
        [JsonProperty(PropertyName = "guid")]
        public string Guid { get; set; }

        [JsonProperty(PropertyName = "message")]
        public string Message { get; set; }

        [JsonProperty(PropertyName = "code")]
        public string Code { get; set; }

        [JsonProperty(PropertyName = "field")]
        public string Field { get; set; }

        [JsonProperty(PropertyName = "invalidValue")]
        public string InvalidValue { get; set; }

        /// <summary>
        /// Typed as a string, like invalidValue, so the JSON value here is expected to be text.
        /// </summary>
        [JsonProperty(PropertyName = "otherAttributes")]
        public string OtherAttributes { get; set; }
    }
}
