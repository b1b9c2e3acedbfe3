using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace JohnDeereInterface
{
    /// <summary>
    /// HTTP client of the platform REST API. Requests are signed with an OAuth 1 header when an
    /// access token was given to the constructor, otherwise they carry the OAuth 2 bearer token.
    /// </summary>
    public class JdRestClient
    {
        private const string JsonType = "application/vnd.deere.axiom.v3+json";

        private readonly CallingAppsSettings.OurAppIds _app;
        private readonly OAuthHeader _oauth1;
        private readonly HttpClient _http = new HttpClient();
        // Used where a redirect must be seen instead of followed.
        private readonly HttpClient _httpNoRedirect = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        private string _accessToken2;
        private string _refreshToken2;

        /// <summary>
        /// The API root, whose links GetLinks() returns.
        /// </summary>
        public string ApiUrl { get; set; }

        public JdRestClient(CallingAppsSettings.OurAppIds app, string accessToken, string accessSecret)
        {
            _app = app;
            if (accessToken != null)
            {
                _oauth1 = new OAuthHeader(getID(), getSecret());
                _oauth1.SetAccessCredentials(accessToken, accessSecret);
            }
        }

        public bool IsOauth2 => _oauth1 == null;

        public string getID()
        {
            return getKey(CallingAppsSettings.JDCredentialsIndex.Key);
        }

        public string getSecret()
        {
            return getKey(CallingAppsSettings.JDCredentialsIndex.Secret);
        }

        private string getKey(CallingAppsSettings.JDCredentialsIndex index)
        {
            return CallingAppsSettings.Apps[_app].JdKeys.TryGetValue(index, out var value) ? value?.ToString() : null;
        }

        public void SetAccessToken2(string token, string refresh)
        {
            _accessToken2 = token;
            _refreshToken2 = refresh;
        }

        public string GetAccessToken2()
        {
            return _accessToken2;
        }

        public string GetRefreshToken2()
        {
            return _refreshToken2;
        }

        public void DeleteFromJD(string url)
        {
            using (var response = send(HttpMethod.Delete, url, JsonType))
                ensureSuccess(response);
        }

        public T GetObject<T>(string url, bool throwOnError, string accept)
        {
            return JsonConvert.DeserializeObject<T>(GetJSON(url, throwOnError, accept));
        }

        /// <summary>
        /// With throwOnError false an error reply is returned as its (error) body.
        /// </summary>
        public string GetJSON(string url, bool throwOnError, string accept)
        {
            using (var response = send(HttpMethod.Get, url, accept))
            {
                if (throwOnError)
                    ensureSuccess(response);
                return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Returns the location of the created item.
        /// </summary>
        public string PostJSON(string url, string json)
        {
            using (var response = send(HttpMethod.Post, url, JsonType, new StringContent(json, Encoding.UTF8, JsonType)))
            {
                ensureSuccess(response);
                return response.Headers.Location?.OriginalString;
            }
        }

        public byte[] GetFile(string url, string accept)
        {
            using (var response = send(HttpMethod.Get, url, accept))
            {
                ensureSuccess(response);
                return response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            }
        }

        public void PutFileToJD(string url, byte[] content, string contentType)
        {
            var body = new ByteArrayContent(content);
            body.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            using (var response = send(HttpMethod.Put, url, JsonType, body))
                ensureSuccess(response);
        }

        /// <summary>
        /// The rel-to-uri links of the item at url; with no url, those of the API root.
        /// </summary>
        public Dictionary<string, string> GetLinks(string url = null)
        {
            var item = GetObject<JdItem>(url ?? ApiUrl, true, JsonType);
            return JdLink.ListToDictionary(item.Links ?? new List<JdLink>());
        }

        /// <summary>
        /// Reads every page of a collection by following its nextPage links.
        /// </summary>
        public List<T> GetWholeListNoPaging<T>(string url, bool addDeereETag = true)
        {
            var result = new List<T>();
            while (url != null)
            {
                string json;
                using (var response = send(HttpMethod.Get, url, JsonType, null, addDeereETag))
                {
                    ensureSuccess(response);
                    json = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                }
                var page = new JdCollectionPage<T>(json);
                result.AddRange(page.page);
                url = page.nextPage;
            }
            return result;
        }

        public JdLink GetContributionDefinition(string guid)
        {
            return new JdLink { Rel = "contributionDefinition", Uri = ApiUrl + "/contributionDefinitions/" + guid };
        }

        /// <summary>
        /// Asks for a file the platform makes on request: null while it is still being made (202),
        /// else the address to download it from.
        /// </summary>
        public async Task<string> GetAsyncFileUrl(string url)
        {
            using (var response = await sendAsync(_httpNoRedirect, HttpMethod.Get, url, "application/zip", null, false))
            {
                if (response.StatusCode == HttpStatusCode.Accepted)
                    return null;
                if ((int) response.StatusCode >= 300 && (int) response.StatusCode < 400)
                    return response.Headers.Location.OriginalString;
                ensureSuccess(response);
                return url;
            }
        }

        /// <summary>
        /// Downloads from a file address handed out by the platform (it carries its own access).
        /// </summary>
        public Task<byte[]> DownloadData(string url)
        {
            return _http.GetByteArrayAsync(url);
        }

        private HttpResponseMessage send(HttpMethod method, string url, string accept, HttpContent content = null,
            bool addDeereETag = false)
        {
            return sendAsync(_http, method, url, accept, content, addDeereETag).GetAwaiter().GetResult();
        }

        private Task<HttpResponseMessage> sendAsync(HttpClient http, HttpMethod method, string url, string accept,
            HttpContent content, bool addDeereETag)
        {
            var request = new HttpRequestMessage(method, url) { Content = content };
            request.Headers.Accept.ParseAdd(accept);
            if (IsOauth2)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken2);
            else
                request.Headers.TryAddWithoutValidation("Authorization", _oauth1.GetAuthorizationHeader(method.Method, url));
            // An empty signature asks for the whole list with an ETag for later change requests.
            if (addDeereETag)
                request.Headers.TryAddWithoutValidation("x-deere-signature", "");
            return http.SendAsync(request);
        }

        /// <summary>
        /// Throws on an error reply, with the messages of its "errors" when it has any.
        /// </summary>
        private static void ensureSuccess(HttpResponseMessage response)
        {
            if (response.IsSuccessStatusCode)
                return;
            var body = response.Content?.ReadAsStringAsync().GetAwaiter().GetResult();
            string messages = null;
            try
            {
                messages = string.Join("; ", JsonConvert.DeserializeObject<JdErrors>(body)?.Errors?.Select(e => e.Message) ?? new string[0]);
            }
            catch (JsonException)
            {
            }
            throw new HttpRequestException($"{(int) response.StatusCode} {response.ReasonPhrase} {response.RequestMessage.RequestUri}: {messages}");
        }
    }
}
