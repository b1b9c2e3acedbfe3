/*
 * Posts messages to a Slack incoming-webhook URL. The string overload rewrites a few HTML tags
 * into Slack markup and wraps the text in a Payload. The other overload serializes that Payload to
 * JSON and sends it as the form field "payload" in a POST.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Text;

namespace CommonLib.HelperCode
{
     /// <summary>
     /// The webhook URL is parsed once in the constructor, so a malformed URL throws
     /// UriFormatException there.
     /// </summary>
     public class SlackClient
     {
        private readonly Uri _uri;
        private readonly Encoding _encoding = new UTF8Encoding();

        public SlackClient(string urlWithAccessToken)
        {
            _uri = new Uri(urlWithAccessToken);
        }

        //Post a message using simple strings
        public void PostMessage(string text, string username = null, string channel = null)
        {
            // convert from HTML to Slack
            text = text.Replace("<b>", "*");
            // Only these exact lowercase spellings are rewritten; <B> or <br /> pass through
            // unchanged. Both <b> and </b> become *, so bold text ends up as *text*.
            text = text.Replace("</b>", "*");
            text = text.Replace("<br/>", "\n");
            text = text.Replace("<hr/>", "———————————");

            Payload payload = new Payload()
            {
                Channel = channel,
                Username = username,
                Text = text
            };

            this.PostMessage(payload);
        }

        //Post a message using a Payload object
        public void PostMessage(Payload payload)
        {
            string payloadJson = JsonConvert.SerializeObject(payload, Formatting.Indented);

            using (WebClient client = new WebClient())
            {
                NameValueCollection data = new NameValueCollection();
                data["payload"] = payloadJson;

                // UploadValues sends the data form-urlencoded, and an error status from the
                // webhook surfaces as a WebException.
                var response = client.UploadValues(_uri, "POST", data);

                string responseText = _encoding.GetString(response);
            }
        }
     }

    //This class serializes into the Json payload required by Slack Incoming WebHooks
    public class Payload
    {
        [JsonProperty("channel")]
        public string Channel { get; set; }
        [JsonProperty("username")]
        public string Username { get; set; }
        [JsonProperty("text")]
        public string Text { get; set; }

        /// <summary>
        /// Optional structured content; each Block carries a type and a TextBlock that has its own
        /// type and text.
        /// </summary>
        [JsonProperty("blocks")]
        public Block[] Blocks { get; set; }
        public class Block
        {
            [JsonProperty("type")]
            public string Type { get; set; }
            [JsonProperty("text")]
            public TextBlock Text { get; set; }
        }
        public class TextBlock
        {
            [JsonProperty("type")]
            public string Type { get; set; }
            [JsonProperty("text")]
            public string Text { get; set; }
        }
    }
}
