// Stand-in for the farm data platform (its REST API and its OAuth 2 sign-in), written for this project so
// the program and the tests can be tried without the real service. A loopback HttpListener (127.0.0.1 only)
// keeps what is posted or put and answers from it; it holds no data of its own. Sign-in is a plain
// stand-in: the authorize address sends the browser straight back with a code, and the token address
// hands out a new token for a code or refresh token it gave out. API requests need an Authorization header
// with a token (any). Not the platform: no accounts, no permissions, no making of files from field operations.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FarmPlatform
{
    public class PlatformServer : IDisposable
    {
        private const string ApiRoot = "/platform";
        private const string JsonType = "application/vnd.deere.axiom.v3+json";

        // The sub-collections an item of a collection offers as links, as the program follows them.
        private static readonly Dictionary<string, string[]> ChildCollections = new Dictionary<string, string[]>
        {
            ["organizations"] = new[] { "fields", "files", "farms", "clients", "mapLayerSummaries", "fieldOperations" },
            ["fields"] = new[] { "boundaries", "mapLayerSummaries", "fieldOperations" },
            ["mapLayerSummaries"] = new[] { "mapLayers" },
            ["mapLayers"] = new[] { "fileResources" }
        };

        private readonly HttpListener _listener = new HttpListener();
        private readonly object _lock = new object();
        private readonly Dictionary<string, JObject> _items = new Dictionary<string, JObject>();
        private readonly Dictionary<string, List<string>> _collections = new Dictionary<string, List<string>>();
        private readonly Dictionary<string, Tuple<byte[], string>> _contents = new Dictionary<string, Tuple<byte[], string>>();
        private readonly HashSet<string> _codes = new HashSet<string>();
        private readonly HashSet<string> _refreshTokens = new HashSet<string>();
        private int _nextId = 1;

        /// <summary>Port 0 takes a free port.</summary>
        public PlatformServer(int port = 0)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint) probe.LocalEndpoint).Port;
                probe.Stop();
            }
            BaseUrl = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(BaseUrl + "/");
        }

        public string BaseUrl { get; }
        public string ApiUrl => BaseUrl + ApiRoot;
        public string WellKnownUrl => BaseUrl + "/.well-known/oauth-authorization-server";

        public void Start()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await _listener.GetContextAsync();
                    }
                    catch (Exception) when (!_listener.IsListening)
                    {
                        return;
                    }
                    _ = Task.Run(() => Handle(context));
                }
            });
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                var path = request.Url.AbsolutePath.TrimEnd('/');
                // The metadata holds only the issuer and the two endpoint addresses. RFC 8414 also
                // requires response_types_supported, which a client will not find here.
                if (path == "/.well-known/oauth-authorization-server")
                    Reply(response, 200, new JObject
                    {
                        ["issuer"] = BaseUrl,
                        ["authorization_endpoint"] = BaseUrl + "/oauth2/authorize",
                        ["token_endpoint"] = BaseUrl + "/oauth2/token"
                    });
                else if (path == "/oauth2/authorize")
                    Authorize(request, response);
                else if (path == "/oauth2/token" && request.HttpMethod == "POST")
                    IssueToken(request, response);
                else if (path == ApiRoot || path.StartsWith(ApiRoot + "/"))
                {
                    // The scheme alone ("Bearer", as the client sends it with no token) is no token.
                    var token = request.Headers["Authorization"]?.Trim().Split(new[] { ' ' }, 2).ElementAtOrDefault(1);
                    if (string.IsNullOrWhiteSpace(token))
                        Error(response, 401, "No access token.");
                    else
                        lock (_lock)
                            Api(request, response);
                }
                else
                    Error(response, 404, "Not found: " + path);
            }
            catch (Exception e)
            {
                Error(response, 500, e.Message);
            }
            finally
            {
                response.Close();
            }
        }

        /// <summary>
        /// Each authorize request gives a fresh code at once. There is no sign-in and no check of
        /// client_id, response_type, scope or redirect_uri, which an OAuth 2 server checks against
        /// a registered client. A request without redirect_uri makes the Contains call throw, so
        /// the request ends as a 500 after the code was already stored.
        /// </summary>
        private void Authorize(HttpListenerRequest request, HttpListenerResponse response)
        {
            var code = Guid.NewGuid().ToString("N");
            lock (_lock)
                _codes.Add(code);
            var redirect = request.QueryString["redirect_uri"];
            response.Redirect(redirect + (redirect.Contains("?") ? "&" : "?") + "code=" + code + "&state=" +
                              Uri.EscapeDataString(request.QueryString["state"] ?? ""));
        }

        /// <summary>
        /// Client id, secret and redirect_uri in the form are not checked, though an OAuth 2 token
        /// endpoint authenticates the client. Each code or refresh token works once, because Remove
        /// takes it out of its set. Every success hands out a new refresh token, so the refresh
        /// token just used stops working.
        /// </summary>
        private void IssueToken(HttpListenerRequest request, HttpListenerResponse response)
        {
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            var form = HttpUtility.ParseQueryString(body);
            var grant = form["grant_type"] == "refresh_token" ? form["refresh_token"] : form["code"];
            lock (_lock)
            {
                var known = form["grant_type"] == "refresh_token" ? _refreshTokens.Remove(grant ?? "") : _codes.Remove(grant ?? "");
                if (!known)
                {
                    Reply(response, 400, new JObject { ["error"] = "invalid_grant" });
                    return;
                }
                var refresh = Guid.NewGuid().ToString("N");
                _refreshTokens.Add(refresh);
                Reply(response, 200, new JObject
                {
                    ["access_token"] = Guid.NewGuid().ToString("N"),
                    ["refresh_token"] = refresh,
                    ["token_type"] = "Bearer",
                    ["expires_in"] = 43200
                });
            }
        }

        private void Api(HttpListenerRequest request, HttpListenerResponse response)
        {
            // Matrix parameters (";start=0;count=10") follow the resource path.
            var rawPath = request.Url.AbsolutePath;
            var semicolon = rawPath.IndexOf(';');
            var path = (semicolon >= 0 ? rawPath.Substring(0, semicolon) : rawPath).TrimEnd('/');
            var matrix = semicolon >= 0 ? rawPath.Substring(semicolon + 1) : "";

            switch (request.HttpMethod)
            {
                case "GET":
                    if (path == ApiRoot)
                        Reply(response, 200, new JObject
                        {
                            ["links"] = new JArray(Link("organizations", ApiUrl + "/organizations"),
                                Link("currentUser", ApiUrl + "/users/@currentUser"))
                        });
                    else if (_items.TryGetValue(path, out var item))
                    {
                        var accept = request.AcceptTypes ?? new string[0];
                        if (_contents.TryGetValue(path, out var content) && !accept.Any(a => a.Contains("json")))
                        {
                            response.ContentType = content.Item2;
                            response.OutputStream.Write(content.Item1, 0, content.Item1.Length);
                        }
                        else
                            Reply(response, 200, item);
                    }
                    else if (_collections.TryGetValue(path, out var members) || IsCollection(path))
                        Page(request, response, path, matrix, members ?? new List<string>());
                    else
                        Error(response, 404, "Not found: " + path);
                    break;
                case "POST":
                {
                    var posted = JObject.Parse(ReadText(request));
                    var id = (_nextId++).ToString();
                    var itemPath = path + "/" + id;
                    posted["id"] = id;
                    Store(itemPath, posted);
                    response.StatusCode = 201;
                    response.Headers["Location"] = BaseUrl + itemPath;
                    break;
                }
                case "PUT":
                    if ((request.ContentType ?? "").Contains("json"))
                        Store(path, JObject.Parse(ReadText(request)));
                    else
                    {
                        if (!_items.ContainsKey(path))
                        {
                            Error(response, 404, "Not found: " + path);
                            return;
                        }
                        var data = new MemoryStream();
                        request.InputStream.CopyTo(data);
                        _contents[path] = Tuple.Create(data.ToArray(), request.ContentType);
                    }
                    response.StatusCode = 204;
                    break;
                case "DELETE":
                    if (!_items.ContainsKey(path))
                    {
                        Error(response, 404, "Not found: " + path);
                        return;
                    }
                    foreach (var key in _items.Keys.Where(k => k == path || k.StartsWith(path + "/")).ToList())
                    {
                        _items.Remove(key);
                        _contents.Remove(key);
                        _collections.Remove(key);
                    }
                    foreach (var list in _collections.Values)
                        list.Remove(path);
                    response.StatusCode = 204;
                    break;
                default:
                    Error(response, 405, request.HttpMethod + " is not supported.");
                    break;
            }
        }

        /// <summary>
        /// Keeps the item with its own links plus self, owningOrganization and the links to its
        /// sub-collections, and lists it in its collection.
        /// </summary>
        private void Store(string itemPath, JObject item)
        {
            var collection = itemPath.Substring(0, itemPath.LastIndexOf('/'));
            var links = item["links"] as JArray ?? new JArray();
            var rels = new HashSet<string>(links.Select(l => (string) l["rel"]));
            void add(string rel, string path)
            {
                if (rels.Add(rel))
                    links.Add(Link(rel, BaseUrl + path));
            }
            add("self", itemPath);
            var segments = itemPath.Substring(ApiRoot.Length + 1).Split('/');
            if (segments[0] == "organizations" && segments.Length > 2)
                add("owningOrganization", ApiRoot + "/organizations/" + segments[1]);
            if (ChildCollections.TryGetValue(collection.Substring(collection.LastIndexOf('/') + 1), out var children))
                foreach (var child in children)
                    add(child, itemPath + "/" + child);
            item["links"] = links;

            if (!_collections.TryGetValue(collection, out var members))
                _collections[collection] = members = new List<string>();
            if (!members.Contains(itemPath))
                members.Add(itemPath);
            _items[itemPath] = item;
        }

        private void Page(HttpListenerRequest request, HttpListenerResponse response, string path, string matrix,
            List<string> members)
        {
            int start = 0, count = 10;
            foreach (var pair in matrix.Split(';').Select(p => p.Split('=')).Where(p => p.Length == 2))
            {
                if (pair[0] == "start")
                    start = int.Parse(pair[1]);
                else if (pair[0] == "count")
                    count = int.Parse(pair[1]);
            }
            string pageUrl(int from) => BaseUrl + path + ";start=" + from + ";count=" + count + request.Url.Query;
            var links = new JArray(Link("self", pageUrl(start)));
            if (start + count < members.Count)
                links.Add(Link("nextPage", pageUrl(start + count)));
            if (start > 0)
                links.Add(Link("previousPage", pageUrl(Math.Max(0, start - count))));
            Reply(response, 200, new JObject
            {
                ["links"] = links,
                ["total"] = members.Count,
                ["values"] = new JArray(members.Skip(start).Take(count).Select(m => _items[m]))
            });
        }

        private static bool IsCollection(string path)
        {
            var name = path.Substring(path.LastIndexOf('/') + 1);
            return path == ApiRoot + "/organizations" || ChildCollections.Values.Any(c => c.Contains(name));
        }

        private static JObject Link(string rel, string uri)
        {
            return new JObject { ["@type"] = "Link", ["rel"] = rel, ["uri"] = uri };
        }

        private static string ReadText(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, request.ContentEncoding ?? Encoding.UTF8))
                return reader.ReadToEnd();
        }

        private static void Reply(HttpListenerResponse response, int status, JToken body)
        {
            var bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
            response.StatusCode = status;
            response.ContentType = status < 300 ? JsonType : "application/json";
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        private static void Error(HttpListenerResponse response, int status, string message)
        {
            Reply(response, status, new JObject
            {
                ["@type"] = "Errors",
                ["errors"] = new JArray(new JObject { ["@type"] = "Error", ["message"] = message })
            });
        }
    }
}
