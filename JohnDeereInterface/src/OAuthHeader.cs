/*
 * Builds OAuth 1.0 Authorization headers. The app key and secret are set at construction, and
 * access credentials can be added later through SetAccessCredentials. GetAuthorizationHeader
 * collects the oauth parameters and the URL's query parameters, then sorts and escapes them into a
 * signature base string. It signs that string with both secrets and emits only the oauth_ entries.
 * Each call draws a fresh timestamp and nonce from virtual generators.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Concurrent;

namespace JohnDeereInterface
{
    public class OAuthHeader {
        protected OAuthToken credentialsApp { get; set; }
        protected OAuthToken credentialsAccess { get; set; }

        // These are not required to be overridable, but I made them so anyway
        protected string signatureMethod = "HMAC-SHA1";
        protected string version = "1.0";
        protected string timestamp = "";
        protected Random random = new Random();

        public OAuthHeader(string appToken, string appSecret) {
            credentialsApp = new OAuthToken(appToken, appSecret);
        }

        public void SetAccessCredentials(string accessToken, string accessSecret) {
            credentialsAccess = new OAuthToken(accessToken, accessSecret);
        }

        public string GetAuthorizationHeader(string method, string url, string callback = null, string verifier = null) {
            string[] urlParts = url.Split('?');
            string url_no_params = urlParts[0];

            IDictionary<string, string> parameters = new Dictionary<string, string>();
            // These are always present
            string newTimestamp = GenerateTimeStamp();
            parameters.Add("oauth_consumer_key", credentialsApp.Token);
            parameters.Add("oauth_signature_method", signatureMethod);
            parameters.Add("oauth_version", version);
            parameters.Add("oauth_timestamp", newTimestamp);

            // These should be only present in some cases
            if (verifier != null) parameters.Add("oauth_verifier", verifier);
            if (callback != null) parameters.Add("oauth_callback", callback);
            // Until SetAccessCredentials supplies a token, requests are signed without oauth_token
            // and with an empty access secret.
            if (credentialsAccess?.Token != null) parameters.Add("oauth_token", credentialsAccess.Token);

            // create a new nonce for every request
            parameters.Add("oauth_nonce", GenerateNonce());

            // Add the params from the URL if any
            foreach (string parameterPair in urlParts.Count() > 1 ? urlParts[1].Split('&') : new string[] {}) {
                string[] pair = parameterPair.Split('=');
                string name = pair[0];
                string val = pair.Count() > 1 ? Uri.UnescapeDataString(pair[1]) : "";
                parameters[name] = val;
            }
            
            // Sort them, Encode them according to some spec and do some weird concatenation
            SortedDictionary<string, string> encodedParams = new SortedDictionary<string,string>();
            foreach (KeyValuePair<string, string> parameter in parameters) {
                String parameterValue = Uri.EscapeDataString(parameter.Value);
                // oauth_ values other than the callback get a second escape here. The whole joined
                // list is escaped once more below.
                if (!parameter.Key.Equals("oauth_callback") && parameter.Key.StartsWith("oauth_")) {
                    parameterValue = Uri.EscapeDataString(parameterValue);
                }
                encodedParams.Add(Uri.EscapeDataString(parameter.Key), parameterValue);
            }

            List<string> concatenated = new List<string>();
            foreach (KeyValuePair<string, string> parameter in encodedParams) {
                concatenated.Add(parameter.Key + "=" + parameter.Value);
            }
            
            string method_encoded = method.ToUpper() + "&" + Uri.EscapeDataString(url_no_params) + "&";
            string params_concatenated = string.Join("&", concatenated);
            string sigBase = method_encoded + Uri.EscapeDataString(params_concatenated);

            // Then simply do some weird key and encryption
            string sigSecret = Uri.EscapeDataString(credentialsApp.Secret ?? "");
            // The key is the escaped app secret, "&", and the escaped access secret. A missing
            // secret adds nothing, so without access credentials the key ends in "&".
            sigSecret += "&" + Uri.EscapeDataString(credentialsAccess?.Secret ?? "");

            string signature = Encode(sigBase, sigSecret);
            parameters["oauth_signature"] = signature; 

            // Format the result to the required output
            List<string> re = new List<string>();
            // Query parameters are signed but not repeated in the header. Values are written as
            // stored, and only the signature was already escaped by Encode.
            foreach (KeyValuePair<string, string> parameter in parameters) {
                if (parameter.Key.StartsWith("oauth_")) {
                    re.Add(parameter.Key+"=\"" + parameter.Value + "\"");
                }
            }

            return "OAuth " + string.Join(", ", re);
        }

        protected static string Encode(string input, string signatureKey) {
            HMAC hmac = HMAC.Create();
            hmac.Key = UTF8Encoding.UTF8.GetBytes(signatureKey);
            // The HMAC of the UTF-8 input is Base64-encoded, then URL-escaped.
            return Uri.EscapeDataString(Convert.ToBase64String(hmac.ComputeHash(UTF8Encoding.UTF8.GetBytes(input))));
        }

        protected virtual string GenerateTimeStamp() {
            // Whole seconds since the Unix epoch in UTC, for example "1700000000".
            return Convert.ToInt64((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalSeconds).ToString();
        }

        /// <summary>
        /// Produces 38 or 39 characters: a 32-digit hex GUID followed by a random number from
        /// 123400 to 9999998.
        /// </summary>
        protected virtual string GenerateNonce() {
            // This improvisation is grandmas secret recipe with some unusual spices
            return Guid.NewGuid().ToString("n") + random.Next(123400, 9999999).ToString();
        }
    }
}
