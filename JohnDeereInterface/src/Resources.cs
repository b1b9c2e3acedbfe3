/*
 * Runs an OAuth2 authorization-code sign-in against endpoints read from a discovery document, and
 * stores the resulting access and refresh tokens in an injected REST client and, optionally, in a
 * JSON file. Callers normally call setLocalStorage first to load saved tokens and set the file
 * path. They then open the URL from getRedirectUrl, pass the returned code to callback, and later
 * call RefreshAccessToken2. Every token change goes through AccessToken2, which updates the client
 * and rewrites the file. The remaining methods forward requests to the client or build on it:
 * uploading map layer summaries with their layers and file resources, listing layer images from
 * two sources in parallel, and polling for a zipped shapefile export that is merged into one CSV.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Media.Imaging;
using Ionic.Zip;
using Microsoft.AspNetCore.WebUtilities;
using Newtonsoft.Json;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace JohnDeereInterface
{
    public class Resources
    {
        // The appSettings "JdApiUrl" and "JdWellKnownUrl" point these elsewhere (e.g. to a test
        // stand-in); the addresses here are the defaults.
        public readonly string API_URL = CallingAppsSettings.Setting("JdApiUrl", "https://sandboxapi.deere.com/platform");

        /// <summary>
        /// Static because the static getOAuthMetadata reads it; every sign-in, callback and refresh
        /// downloads this discovery document again to find the authorization and token endpoints.
        /// </summary>
        public static readonly string WellKnown = CallingAppsSettings.Setting("JdWellKnownUrl",
            "https://signin.johndeere.com/oauth2/aus78tnlaysMraFhC1t7/.well-known/oauth-authorization-server");

        public readonly string DonePageUrl = "https://jdapi.example/Desktop/done.html";
        public readonly string Scopes = "openid profile offline_access org2 ag3 eq1 files";
        public readonly string State = "state";
        /// <summary>
        /// Loopback redirect target sent in the authorization request, the token exchange and the
        /// connections link. OAuth2 requires the redirect_uri in the token exchange to match the
        /// one used for authorization, so all three must stay identical.
        /// </summary>
        public readonly string CallbackUrl = "http://127.0.0.1:51236/";

        /// <summary>
        /// Path of the token file; while it is empty, AccessToken2 only updates the client and
        /// writes nothing. setLocalStorage assigns it.
        /// </summary>
        public string localStorage = string.Empty;

        private readonly JdRestClient _jdClient;

        public Resources(JdRestClient jdClient)
        {
            _jdClient = jdClient;
        }

        public bool IsAuth2 => _jdClient.IsOauth2;

        /// <summary>
        /// Builds the browser sign-in URL from the discovered authorization_endpoint plus the
        /// response type, scopes, client id, state and redirect URI. QueryHelpers URL-encodes each
        /// value and starts with '?' or '&amp;' depending on whether the endpoint already has a
        /// query.
        /// </summary>
        public async Task<String> getRedirectUrl()
        {
            var meta = await getOAuthMetadata();

            string AUTH_URL = meta["authorization_endpoint"].ToString();
            Dictionary<string, string> qs = new Dictionary<string, string>
            {
                {"response_type", "code"},
                {"scope", Scopes},
                {"client_id", _jdClient.getID()},
                {"state", State},
                {"redirect_uri", CallbackUrl}
            };

            return QueryHelpers.AddQueryString(AUTH_URL, qs);
        }

        /// <summary>
        /// Updates the client before touching the disk, so the in-memory tokens change even if the
        /// write fails. The whole file is replaced by an object with keys "token2" and
        /// "refreshToken2", the same keys setLocalStorage reads back.
        /// </summary>
        public void AccessToken2(string token, string refreshToken)
        {
            _jdClient.SetAccessToken2(token, refreshToken);

            if (!string.IsNullOrEmpty(localStorage))
            {
                var dirName = Path.GetDirectoryName(localStorage);
                if (!Directory.Exists(dirName))
                    Directory.CreateDirectory(dirName);

                var items = new Dictionary<string, object>();
                items["token2"] = token;
                items["refreshToken2"] = refreshToken;
                string output = JsonConvert.SerializeObject(items, Formatting.Indented);
                File.WriteAllText(localStorage, output);
            }
        }

        public string GetAccessToken2()
        {
            return _jdClient.GetAccessToken2();
        }

        /// <summary>
        /// Deletes the file at the given path, which need not equal localStorage, and clears both
        /// tokens in the client; localStorage keeps its value, so the next AccessToken2 recreates
        /// the file.
        /// </summary>
        public void resetLocalStorage(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            _jdClient.SetAccessToken2(null, null);
        }

        /// <summary>
        /// When the directory is missing it is created and no tokens are loaded; otherwise tokens
        /// are loaded from an existing file. A missing key or JSON null gives a null token. The
        /// path is recorded last, and it must be set before callback for the new tokens to be
        /// saved.
        /// </summary>
        public void setLocalStorage(string path)
        {
            var dirName = Path.GetDirectoryName(path);
            if (!Directory.Exists(dirName))
                Directory.CreateDirectory(dirName);
            else if (File.Exists(path))
            {
                var items = new Dictionary<string, object>();
                items = JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(path));

                object item1;
                items.TryGetValue("token2", out item1);
                object item3;
                items.TryGetValue("refreshToken2", out item3);
                _jdClient.SetAccessToken2(item1 != null ? item1.ToString() : null,
                    item3 != null ? item3.ToString() : null);
            }

            localStorage = path;
        }

        /// <summary>
        /// Creates a new HttpClient for each call; a non-success status throws
        /// HttpRequestException. Values come back as objects, and callers use ToString on them to
        /// get the endpoint strings.
        /// </summary>
        public static async Task<Dictionary<string, object>> getOAuthMetadata()
        {
            HttpClient client = new HttpClient();
            var response = await client.GetAsync(WellKnown);
            response.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<Dictionary<string, object>>(await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Exchanges the authorization code at the discovered token_endpoint, with the client
        /// credentials sent in a Basic header. Stores the tokens, then returns a connections URL
        /// when one is found, otherwise null.
        /// </summary>
        public async Task<string> callback(string code)
        {
            var meta = await getOAuthMetadata();

            var TOKEN_URL = meta["token_endpoint"].ToString();
            Dictionary<string, string> data = new Dictionary<string, string>
            {
                {"grant_type", "authorization_code"},
                {"code", code},
                {"redirect_uri", CallbackUrl}
            };

            var client = new HttpClient();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            client.DefaultRequestHeaders.Add("authorization", "Basic " + getBase64EncodedClientCredentials());
            var request = new HttpRequestMessage(HttpMethod.Post, TOKEN_URL)
            {
                Content = new FormUrlEncodedContent(data)
            };

            // EnsureSuccessStatusCode returns the same response, which allows the chain; any
            // non-2xx status throws before deserialization. A body of "null" produces a null
            // Token, which leads to the exception below.
            Token response = JsonConvert.DeserializeObject<Token>(await (await client.SendAsync(request))
                .EnsureSuccessStatusCode().Content.ReadAsStringAsync());

            if (response != null)
            {
                // User saves the Access Token and Refresh Token so it can be reused
                AccessToken2(response.access_token, response.refresh_token);
            }
            else
                throw new Exception("Failed to get token from JDOC");

            // Makes the first API call with the new token. A non-null result is an organization
            // connections link, with redirect_uri appended, for the caller to open.
            string redirectUrl = await needsOrganizationAccess();
            if (redirectUrl != null)
            {
                return redirectUrl;
            }

            return null;
        }

        /// <summary>
        /// Joins id and secret as "id:secret", takes the UTF-8 bytes and encodes them in Base64 for
        /// the HTTP Basic scheme; for example "abc" and "xyz" give "YWJjOnh5eg==".
        /// </summary>
        private string GetBase64EncodedClientCredentials()
        {
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(
                _jdClient.getID() + ":" + _jdClient.getSecret()));
        }

        /// <summary>
        /// Posts a refresh_token grant with the client's current refresh token. It returns
        /// access_token, token_type, expires_in (as text) and refresh_token, and saves the new pair
        /// through AccessToken2 so the file stays current.
        /// </summary>
        public async Task<Dictionary<string, string>> RefreshAccessToken2()
        {
            var meta = await getOAuthMetadata();

            var TOKEN_URL = meta["token_endpoint"].ToString();
            var data = new Dictionary<string, string>();
            data.Add("grant_type", "refresh_token");
            data.Add("refresh_token", _jdClient.GetRefreshToken2());

            var client = new HttpClient();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            client.DefaultRequestHeaders.Add("authorization", "Basic " + GetBase64EncodedClientCredentials());
            var request = new HttpRequestMessage(HttpMethod.Post, TOKEN_URL)
            {
                Content = new FormUrlEncodedContent(data)
            };

            var resp = JsonConvert.DeserializeObject<Token>(await (await client.SendAsync(request))
                .EnsureSuccessStatusCode().Content.ReadAsStringAsync());

            var result = new Dictionary<string, string>
            {
                {"access_token", resp.access_token},
                {"token_type", resp.token_type}
            };
            result.Add("expires_in", resp.expires_in.ToString());
            result.Add("refresh_token", resp.refresh_token);
            AccessToken2(resp.access_token, resp.refresh_token);
            return result;
        }
        #region HttpHelpers

        private string getBase64EncodedClientCredentials()
        {
            return Convert.ToBase64String(
                System.Text.Encoding.UTF8.GetBytes(_jdClient.getID() + ":" + _jdClient.getSecret()));
        } 

        /// <summary>
        /// Walks values[].links[] in the organizations response and returns the first link whose
        /// rel is "connections", with redirect_uri added. It returns null when no organization has
        /// one. The dynamic access throws at runtime if the response lacks "values" or "links".
        /// </summary>
        private async Task<string> needsOrganizationAccess()
        {
            var resp = await securedApiGetRequest(API_URL + "/organizations");
            resp.EnsureSuccessStatusCode();

            var content = JsonConvert.DeserializeObject<dynamic>(await resp.Content.ReadAsStringAsync());
            foreach (var org in content.values)
            {
                foreach (var link in org.links)
                {
                    if ((string) link.rel == "connections")
                    {
                        return QueryHelpers.AddQueryString((string) link.uri, "redirect_uri", CallbackUrl);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Sends the current access token as a Bearer header with the versioned vendor media type
        /// in Accept; the status is left for the caller to check.
        /// </summary>
        private async Task<HttpResponseMessage> securedApiGetRequest(string url)
        {
            HttpClient client = new HttpClient();
            string accessToken2 = _jdClient.GetAccessToken2();

            client.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/vnd.deere.axiom.v3+json"));
            client.DefaultRequestHeaders.Add("Authorization", "Bearer " + accessToken2);
            return await client.GetAsync(url);
        }

        #endregion

        #region JdHelper

        public void DeleteItem(string url)
        {
            _jdClient.DeleteFromJD(url);
        }

        public T GetObject<T>(string url)
        {
            // Always requests the vendor v3 JSON media type and passes true to the client; GetJSON
            // allows the Accept type to be overridden.
            return _jdClient.GetObject<T>(url, true, "application/vnd.deere.axiom.v3+json");
        }

        public string GetJSON(string url, string accept = "application/vnd.deere.axiom.v3+json")
        {
            return _jdClient.GetJSON(url, true, accept);
        }

        public string PostJSON(string url, string json)
        {
            return _jdClient.PostJSON(url, json);
        }

        public byte[] GetFile(string url, string accept = "application/zip")
        {
            return _jdClient.GetFile(url, accept);
        }

        /// <summary>
        /// Removes every character that is not a Unicode digit or letter, '.', ',', '_', space or
        /// '-', then shortens the name so that name plus extension fits maxLength. For example,
        /// "Field #1: North.zip" becomes "Field 1 North.zip"; with maxLength 45, a 50-character
        /// name with ".zip" is cut to 41 characters, giving 45 in total.
        /// </summary>
        public static string CleanJdFilename(string unsafeName, int maxLength= 45)
        {
            // Inside the character class, "\-" is a literal hyphen; slashes and quotes are not
            // allowed, so directory parts and JSON-breaking characters are removed.
            string allowedChars = @"\p{N}\p{L}.,_ \-";
            Regex rgx = new Regex($"[^{allowedChars}]");
            unsafeName = rgx.Replace(unsafeName, "");

            var ext = Path.GetExtension(unsafeName);
            var name = Path.GetFileNameWithoutExtension(unsafeName);
            // Only the extension's length, including its dot, is reserved; a name without an
            // extension may use the full maxLength.
            if (! string.IsNullOrEmpty(ext))
                maxLength = maxLength - ext.Count();

            name = name.Substring(0, Math.Min(maxLength, name.Length));

            return name + ext;
        }

        public enum MaplayerDownloadTypes
        {
            Image,
            RcdFolderZipped
        }

        /// <summary>
        /// Cleans the name to at most 69 characters and posts {"name": ...} to the organization
        /// files URL. The returned string is used as the target for a PUT of the bytes as a zip and
        /// is returned to the caller. Because quotes and backslashes are removed, the hand-built
        /// JSON stays well formed.
        /// </summary>
        public string UploadFile(string orgUrl, string filename, byte[] content)
        {
            filename = CleanJdFilename(filename, 69);

            var uploadUrl = _jdClient.PostJSON(orgUrl, "{\"name\": \"" + filename + "\"}");
            _jdClient.PutFileToJD(uploadUrl, content, "application/zip");
            return uploadUrl;
        }

        public Dictionary<string, string> GetLinks(string url = null)
        {
            return _jdClient.GetLinks(url);
        }

        public List<T> GetList<T>(string url, bool addDeereETag = true)
        {
            return _jdClient.GetWholeListNoPaging<T>(url, addDeereETag);
        }

        /// <summary>
        /// Returns false without posting when the app has no product key entry or the key is empty.
        /// Otherwise it posts a ContributionActivation with status ACTIVATED or DEACTIVATED, linked
        /// to the Endpoint value followed directly by "contributionProducts/" and the key. Because
        /// nothing is inserted between them, the Endpoint value needs its own trailing slash.
        /// </summary>
        public bool SetActivation(string url, bool Activation, CallingAppsSettings.OurAppIds App)
        {
            if (!CallingAppsSettings.Apps[App].JdKeys.ContainsKey(CallingAppsSettings.JDCredentialsIndex.Product))
                return false;
            var productKey = CallingAppsSettings.Apps[App].JdKeys[CallingAppsSettings.JDCredentialsIndex.Product].ToString();
            if (productKey.Length <= 0)
                return false;
            string body = "{ \"@type\": \"ContributionActivation\",  \"activationStatus\": \"" +
                (Activation ? "ACTIVATED" : "DEACTIVATED") + "\",  \"links\": [ {" +
                "    \"@type\": \"Link\",     \"rel\": \"ContributionProduct\"," +
                "    \"uri\": \"" + CallingAppsSettings.Apps[App].JdKeys[CallingAppsSettings.JDCredentialsIndex.Endpoint] + "contributionProducts/" + productKey + "\"" +
                "  } ] } ";

            _jdClient.PostJSON(url, body);
            return true;
        }

        /// <summary>
        /// BeginInit and EndInit must bracket the property settings. With OnLoad caching, the whole
        /// stream is read during EndInit, so the image does not depend on the stream afterwards.
        /// </summary>
        public BitmapImage CreateBitmapImage(byte[] data)
        {
            BitmapImage result = new BitmapImage();
            result.BeginInit();
            result.CacheOption = BitmapCacheOption.OnLoad;
            result.StreamSource = new MemoryStream(data);
            result.EndInit();

            return result;
        }

        /// <summary>
        /// Bit flags tested with '&amp;' in ListLayerImages; Mixed (255) has both bits set, so it
        /// selects both sources.
        /// </summary>
        public enum LayerImageType
        {
            Mixed = 255,
            MapLayerSummaries = 0x1,
            FieldOperations = 0x2
        }

        /// <summary>
        /// Starts one background task for each selected flag, and each task appends to the shared
        /// list under a lock on it. The caller blocks until both finish, and a failed task rethrows
        /// as AggregateException. Items are then sorted by date, newest first; items with equal
        /// dates keep no guaranteed order.
        /// </summary>
        public List<LayerImageItem> ListLayerImages(String url, LayerImageType includeTypes)
        {
            List<Task> load_tasks = new List<Task>();
            List<LayerImageItem> response = new List<LayerImageItem>();

            if (((int) includeTypes & (int) LayerImageType.MapLayerSummaries) > 0)
            {
                load_tasks.Add(Task.Run(() =>
                {
                    string link = url + "/mapLayerSummaries";
                    var results = _jdClient.GetWholeListNoPaging<JdMapLayerSummaryItem>(link);
                    foreach (var mapLayerSummary in results)
                    {
                        // Summaries returned without embedded layers are filled by following their
                        // "mapLayers" link; summaries without that link are skipped.
                        if (mapLayerSummary.mapLayers == null)
                        {
                            var links = JdLink.ListToDictionary(mapLayerSummary.Links);
                            if (!links.ContainsKey("mapLayers"))
                                continue;
                            mapLayerSummary.mapLayers =
                                _jdClient.GetWholeListNoPaging<JdMapLayerItem>(links["mapLayers"]);
                        }

                        foreach (var item in mapLayerSummary.mapLayers)
                        {
                            // Titles take the form "summary title - layer title", and the
                            // summary's creation date is used as the sort date.
                            String title = mapLayerSummary.title + " - " + item.title;
                            lock (response)
                                response.Add(new LayerImageItem(title, item.Links, mapLayerSummary.dateCreated));
                        }
                    }
                }));
            }

            if (((int) includeTypes & (int) LayerImageType.FieldOperations) > 0)
            {
                load_tasks.Add(Task.Run(() =>
                {
                    // Adds embed=measurementTypes to the field operations URL. Only links whose
                    // Uri contains "/measurementTypes/" become items, each dated by the
                    // operation's end date.
                    var temp_url = JdParameterHelper.AddParameterToUrl(url + "/fieldOperations",
                        "embed", "measurementTypes");
                    List<JdFieldOperation> fieldOperations = _jdClient.GetWholeListNoPaging<JdFieldOperation>(temp_url);
                    foreach (JdFieldOperation fieldOperation in fieldOperations)
                    {
                        foreach (var newLink in fieldOperation.Links
                            .Where(x => x.Uri.IndexOf("/measurementTypes/") >= 0))
                        {
                            // The title prefix prefers the crop name, then the product name, and
                            // otherwise is empty.
                            string title = "";
                            if (fieldOperation.cropName != null)
                                title = fieldOperation.cropName + " - ";
                            else if (fieldOperation.product != null && fieldOperation.product.name != null)
                                title = fieldOperation.product.name + " - ";
                            // Capitalizes the rel and puts a space before each capital not
                            // preceded by '_'. For example, rel "abcDef" gives "A" + "bc Def" =
                            // "Abc Def", so cropName "Corn" yields "Corn - Abc Def".
                            title = title + newLink.Rel.First().ToString().ToUpper() +
                                    Regex.Replace(newLink.Rel, "(?<!_)([A-Z])", " $1").Substring(1);
                            // The operation's own link object is changed in place and handed on as
                            // the item's only link, with rel "self".
                            newLink.Rel = "self";
                            lock (response)
                                response.Add(new LayerImageItem(title, new List<JdLink>() { newLink },
                                    fieldOperation.endDate));
                        }
                    }
                }));
            }

            Task.WaitAll(load_tasks.ToArray());

            response.Sort((LayerImageItem x, LayerImageItem y) =>
            {
                var result = y.date.CompareTo(x.date);
                if (result == 0)
                    result = x.date.CompareTo(y.date);
                return result;
            });
            return response;
        }

        /// <summary>
        /// Cuts url at its last "/mapLayerSummaries" to reach the organization, so url must contain
        /// that segment. It posts the summary, then for each layer in parallel posts the layer,
        /// posts its file resource and uploads the bytes. It returns the summary URL and lists of
        /// layer and resource URLs, which are in completion order rather than input order.
        /// </summary>
        public Dictionary<String, object> UploadLayers(String url, JdMapLayerSummaryItem layersSummary,
            string contributionDefinitionsGuid)
        {
            Dictionary<String, object> result = new Dictionary<string, object>();
            string uriMapLayerSummary = string.Empty;
            string uriLayers = string.Empty;
            List<string> uriLayer = new List<string>();
            List<string> uriResource = new List<string>();
            List<String> uriRXFiles = new List<string>();
            var idx = url.LastIndexOf("/mapLayerSummaries");
            var owningOrganizationUrl = url.Substring(0, idx);
            var orgLinks = _jdClient.GetLinks(owningOrganizationUrl);
            JdLink linkowningOrganization =
                new JdLink {Uri = orgLinks["owningOrganization"], Rel = "owningOrganization"};
            var linksOrg = new List<JdLink> {linkowningOrganization};
            var linkContribution = _jdClient.GetContributionDefinition(contributionDefinitionsGuid);
            var linksOrgAndContribution = new List<JdLink> {linkowningOrganization, linkContribution};
            // DateTime.MinValue is treated as unset and replaced with the current UTC time.
            if (layersSummary.dateCreated == DateTime.MinValue)
                layersSummary.dateCreated = DateTime.UtcNow;

            // The 'Z' is a literal, so the stored time is written without any conversion.
            string dateCreatedStr =
                layersSummary.dateCreated.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"); //"2021-09-01T18:33:02.265Z"

            {
                var view = new
                {
                    links = linksOrgAndContribution,
                    title = layersSummary.title,
                    text = layersSummary.text,
                    dateCreated = dateCreatedStr,
                    metadata = layersSummary.metadata
                };
                // Null title, text or metadata are left out of the body. The returned string is
                // treated as the new summary's URL, and its "mapLayers" link is then read from it.
                uriMapLayerSummary = _jdClient.PostJSON(url,
                    JsonConvert.SerializeObject(view, new JsonSerializerSettings()
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        Formatting = Formatting.None
                    }));
            }

            uriLayers = _jdClient.GetLinks(uriMapLayerSummary)["mapLayers"];
            // Blocks until every layer is done. An exception in any layer surfaces as an
            // AggregateException, and the summary and any layers already posted remain.
            System.Threading.Tasks.Parallel.ForEach(layersSummary.mapLayers, (layer) =>
            {
                string uriLayerInl = string.Empty;
                string uriResourceInl = string.Empty;
                {
                    var view = new { links = linksOrg,
                        title = layer.title,
                        extent = layer.extent,
                        legends = layer.legends
                    };
                    uriLayerInl = _jdClient.PostJSON(uriLayers,
                        JsonConvert.SerializeObject(view, new JsonSerializerSettings()
                        {
                            NullValueHandling = NullValueHandling.Ignore,
                            Formatting = Formatting.None
                        }));
				}
                
                var uriResources = _jdClient.GetLinks(uriLayerInl)["fileResources"];
                {
                    var view = new
                    {
                        links = linksOrgAndContribution,
                        mimeType = layer.resource.mimeType,
                        metadata = layer.resource.metadata
                    };
                    uriResourceInl = _jdClient.PostJSON(uriResources,
                        JsonConvert.SerializeObject(view, new JsonSerializerSettings()
                        {
                            NullValueHandling = NullValueHandling.Ignore,
                            Formatting = Formatting.None
                        }));
                }

                // Only the exact mime type "application/zip" selects the zip content type and the
                // extra upload to organization files; everything else is sent as octet-stream.
                var isZipped = layer.resource.mimeType == "application/zip";
                var contentType = isZipped ? "application/zip" : "application/octet-stream";
                // rawDataBase64 must be valid Base64, otherwise FormatException is thrown and the
                // Parallel.ForEach rethrows it.
                var content = Convert.FromBase64String(layer.resource.rawDataBase64);

                _jdClient.PutFileToJD(uriResourceInl, content, contentType);
                _jdClient.PutFileToJD(uriResourceInl, content, contentType);

                if (isZipped && !string.IsNullOrEmpty(layer.filename))
                {
                    var uriRXFile = UploadFile(orgLinks["owningOrganization"] + "/files", layer.filename, content);
                    lock (uriRXFiles)
                        uriRXFiles.Add(uriRXFile);
                }
                // A single lock keeps the layer and resource lists paired, so index i in both
                // refers to the same layer.
                lock (uriLayer)
                {
                    uriLayer.Add(uriLayerInl);
                    uriResource.Add(uriResourceInl);
                }
            });

            result.Add("mapLayerSummary", uriMapLayerSummary);
            result.Add("mapLayers", uriLayer);
            result.Add("fileResources", uriResource);
            return result;
        }

        /// <summary>
        /// True while the client still returns no file URL for the export.
        /// </summary>
        public async Task<bool> IsJohnDeereProcessingShapeFile(string url)
        {
            return (await _jdClient.GetAsyncFileUrl(url) == null);
        }

        /// <summary>
        /// Returns null while the export is not ready. Otherwise it downloads the zip into memory,
        /// extracts it to a random temporary folder and reads the "doc" subfolder: .shp files are
        /// converted to CSV and .json files are read as text, while other files are ignored. The
        /// folder is always deleted, and deletion errors are swallowed. It throws if nothing usable
        /// was found.
        /// </summary>
        private async Task<List<KeyValuePair<string, string>>> getShapeFileAsync(String url, List<string> selectedColumns)
        {
            var file_url = await _jdClient.GetAsyncFileUrl(url);
            if (file_url == null)
            {
                // still no file available so we are done
                return null;
            }

            List<KeyValuePair<string, string>> response = new List<KeyValuePair<string, string>>();

            var tmpFolder = Path.Combine(Path.GetTempPath(), System.IO.Path.GetRandomFileName());
            if (!Directory.Exists(tmpFolder))
                Directory.CreateDirectory(tmpFolder);

            string zipSubFolder = "doc";
            try
            {
                using (MemoryStream stream = new MemoryStream(await _jdClient.DownloadData(file_url)))
                {
                    using (ZipFile zip1 = ZipFile.Read(stream))
                    {
                        zip1.ExtractAll(tmpFolder);
                    }
                }

                // A zip without a "doc" folder makes GetFiles throw DirectoryNotFoundException;
                // the finally block still removes the temporary folder.
                DirectoryInfo d = new DirectoryInfo(Path.Combine(tmpFolder, zipSubFolder));
                foreach (FileInfo file in d.GetFiles("*"))
                {
                    string content;
                    switch (file.Extension.ToLowerInvariant())
                    {
                        case ".shp":
                            content = ShapefileHelpers.LoadShapefilePointsAsCsv(file.FullName, selectedColumns);
                            response.Add(new KeyValuePair<string, string>(file.Name, content));
                            break;
                        case ".json":
                            // Lines are joined with no separator; this keeps the JSON valid
                            // because newlines outside strings are only whitespace.
                            content = string.Join("", File.ReadAllLines(file.FullName));
                            response.Add(new KeyValuePair<string, string>(file.Name, content));
                            break;
                    }
                }
            }
            finally
            {
                try
                {
                    Directory.Delete(tmpFolder, true);
                }
                catch
                {
                    // ignored
                }
            }

            if (response.Count() <= 0)
                throw new Exception("Could not download shapefile: invalid content");

            return response;
        }

        /// <summary>
        /// Polls every five seconds with no limit until the export is ready. It then gathers
        /// attributes from metadata JSON files, filtered by selectedColumns (null or empty keeps
        /// all), and joins the CSV text of every .shp, keeping only the first file's header line.
        /// </summary>
        public async Task<ShapefileResult> GetShapeFileAsync(String url, List<string> selectedColumns)
        {
            List<KeyValuePair<string, string>> filesContent = null;
            while (filesContent == null)
            {
                filesContent = await getShapeFileAsync(url, selectedColumns);
                if (filesContent == null)
                {
                    // insert small delay to avoid DoS condition if there is
                    // some connectivity issue within our servers
                    await Task.Delay(5 * 1000);
                }
            }

            List<KeyValuePair<string, DataAttribute>> listFeatures = new List<KeyValuePair<string, DataAttribute>>();
            List<string> csvLines = new List<string>();
            foreach (var item in filesContent)
            {
                string ext = Path.GetExtension(item.Key).ToLower();
                switch (ext)
                {
                    case ".json":
                        if (item.Key.IndexOf("-Deere-Metadata.json") >= 0)
                        {
                            var shapeFileDescriotor = JsonConvert.DeserializeObject<ShapeFileDescriptor>(item.Value);
                            foreach (var attribute in shapeFileDescriotor.DataAttributes)
                            {
                                // Find compares names with case-sensitive string equality and
                                // returns null when there is no match.
                                if (selectedColumns == null ||
                                    selectedColumns.Count<=0 ||
                                    selectedColumns.Find((c) => c.Equals(attribute.Name)) != null)
                                {
                                    try
                                    {
                                        listFeatures.Add(new KeyValuePair<string, DataAttribute>(attribute.Name,
                                            attribute));
                                    }
                                    catch { }
                                }
                            }
                        }

                        break;
                    case ".shp":
                        if (csvLines.Count > 0)
                        {
                            // Every .shp after the first repeats the CSV header line, so
                            // everything up to and including its first newline is dropped. For
                            // "a,b\n1,2" this keeps "1,2"; a header-only file adds nothing.
                            int skipFirstLine = item.Value.IndexOf('\n') + 1;
                            if (skipFirstLine <= 0)
                                continue;
                            var values = item.Value.Substring(skipFirstLine);
                            csvLines.Add(values);
                        }
                        else
                        {
                            csvLines.Add(item.Value);
                        }

                        break;
                }
            }

            // CSV parts are joined with "\n". Units lists every kept attribute from all metadata
            // files in order, and duplicates are not removed.
            var result = new ShapefileResult()
                {CSV = string.Join("\n", csvLines), Units = listFeatures.Select(c=>c.Value).ToArray()};
            return result;
        }

        #endregion
    }
}
