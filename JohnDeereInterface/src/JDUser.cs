/*
 * Describes a user as read from JSON: names, user type, links, and nested email-address and
 * organization data. Each property maps to the JSON member named in its JsonProperty attribute.
 */
namespace JohnDeereInterface
{
    using System;
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using Newtonsoft.Json;

    public class JdUser
    {
        [JsonProperty(PropertyName = "type")]
        public string Type { get; set; }

        [JsonProperty(PropertyName = "accountName")]
        public string AccountName { get; set; }

        [JsonProperty(PropertyName = "givenName")]
        public string GivenName { get; set; }

        [JsonProperty(PropertyName = "familyName")]
        public string FamilyName { get; set; }

        [JsonProperty(PropertyName = "userType")]
        public string UserType { get; set; }

        [JsonProperty(PropertyName = "links")]
        public JdLink[] Links { get; set; }

        /// <summary>
        /// Addresses is kept as an untyped object, so any JSON shape is stored without being mapped
        /// to a class.
        /// </summary>
        [JsonProperty(PropertyName = "addresses")]
        public object Addresses { get; set; }

        [JsonProperty(PropertyName = "emailAddresses")]
        public JdEmailAddresses EmailAddresses { get; set; }

        [JsonProperty(PropertyName = "organizations")]
        public JDorganizations Organizations { get; set; }
    }

    /// <summary>
    /// Models the nested object under the user's "emailAddresses" member, which itself holds a list
    /// under another "emailAddresses" key.
    /// </summary>
    public class JdEmailAddresses : JdDataType
    {
        [JsonProperty(PropertyName = "emailAddresses")]
        public List<JdEmailAddress> emailAddresses { get; set; }
    }
}
