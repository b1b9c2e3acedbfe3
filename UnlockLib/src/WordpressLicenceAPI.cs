/*
 * Sends activate, deactivate and status-check requests for a licence key to the licence server
 * over HTTP GET and turns the JSON reply into an APIResponse. Every call goes through callAsync,
 * which checks that the server can be reached, sends the query and expects a JSON array holding
 * one item. Failures are returned as responses flagged as server errors instead of being thrown;
 * only an empty action or licence code throws. The snapshot overloads check the code against its
 * product locally and return a mismatch response without contacting the server. APIResponse
 * interprets the reply's status, licence state and dates.
 */
using CommonLib.HelperCode;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnlockLib
{
    public static class WordpressLicenceAPI
    {
        /// <summary>
        /// Factory for the client used by each call; it is internal and assignable, so another
        /// factory can be supplied. Every client it returns is disposed after its call.
        /// </summary>
        internal static Func<HttpClient> httpClientGetter = () =>
        {
            return new HttpClient();
        };

        /// <summary>
        /// Licence server address: the "LicenceServerAddress" app setting, else the live server.
        /// </summary>
        public static string ServerAddress { get; set; } = System.Configuration.ConfigurationManager.AppSettings["LicenceServerAddress"] ?? "https://solrora.com";

        public class APIResponse
        {
            /// <summary>
            /// Internal, yet still filled from JSON because the JsonProperty attribute lets
            /// Json.NET set non-public fields.
            /// </summary>
            [JsonProperty("status")] internal string Status;
            [JsonProperty("message")] public string Message;
            [JsonProperty("status_code")] public string StatusCode;
            [JsonProperty("licence_start")] public string LicenseStartLiteral;
            [JsonProperty("licence_expire")] public string LicenseExpiryLiteral;
            [JsonProperty("licence_status")] public string LicenseStatus;

            [JsonIgnore]
            public bool IsSuccess
            {
                get
                {
                    // Success needs both a "success" status and a licence status that is blank or
                    // active.
                    return StatusIsSuccess && LicenseActive;
                }
            }

            [JsonIgnore]
            public bool StatusIsSuccess
            {
                get
                {
                    // Exact, case-sensitive comparison.
                    return Status == "success";
                }
            }

            /// <summary>
            /// Set by callAsync on the responses it builds for failures; a reply parsed from the
            /// server leaves it false unless the JSON carries an IsServerError key.
            /// </summary>
            public bool IsServerError { get; set; }

            [JsonIgnore]
            public DateTime? LicenseStart
            {
                get
                {
                    var parsed = parseDate(LicenseStartLiteral);
                    if (!parsed.HasValue) return null;

                    // The start is moved one day earlier, and the expiry below one day later,
                    // widening the reported window by a day at each end.
                    return parsed.Value.AddDays(-1);
                }
            }

            [JsonIgnore]
            public DateTime? LicenseExpiry
            {
                get
                {
                    var parsed = parseDate(LicenseExpiryLiteral);
                    if (!parsed.HasValue) return null;

                    return parsed.Value.AddDays(1);
                }
            }

            [JsonIgnore]
            public bool LicenseActive
            {
                get
                {
                    // A missing or blank licence status counts as active; otherwise it must equal
                    // "active", ignoring case.
                    return string.IsNullOrWhiteSpace(LicenseStatus) || String.Compare(LicenseStatus, "active", System.StringComparison.InvariantCultureIgnoreCase) == 0;
                }
            }

            private static DateTime? parseDate(string date)
            {
                // Accepts year-month-day with one- or two-digit month and day and surrounding
                // whitespace, read as UTC. Without AdjustToUniversal the result is converted to
                // local time. Null or unparseable text gives null.
                if (!DateTime.TryParseExact(date, "yyyy-M-d", System.Globalization.DateTimeFormatInfo.InvariantInfo, System.Globalization.DateTimeStyles.AllowInnerWhite | System.Globalization.DateTimeStyles.AllowLeadingWhite | System.Globalization.DateTimeStyles.AllowTrailingWhite | System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed))
                {
                    return null;
                }

                return parsed;
            }
        }

        public static async Task<APIResponse> ActivateAsync(string licence, string customerInfo)
        {
            return await callAsync("activate", licence, customerInfo);

        }

        /// <summary>
        /// A code whose product the helper cannot find, or that fails validation for that product,
        /// gets a "code-product mismatch" response, which is neither a success nor a server error.
        /// A valid code is sent with the snapshot's Domain as the customer info.
        /// </summary>
        public static async Task<APIResponse> ActivateAsync(UnlockDetailsSnapshot credentials)
        {
            var product = UnlockCodeHelper.GetProduct(credentials.UnlockCode);
            if (!product.HasValue || !UnlockCodeHelper.IsValidCode(credentials.UnlockCode, product.Value))
            {
                return new APIResponse
                {
                    Status = "code-product mismatch",
                    Message = "Unlock code is invalid"
                };
            }

            return await ActivateAsync(credentials.UnlockCode, credentials.Domain);
        }

        public static async Task<APIResponse> DeactivateAsync(string licence, string customerInfo)
        {
            return await callAsync("deactivate", licence, customerInfo);
        }
        public static async Task<APIResponse> StatusCheckAsync(string licence, string customerInfo)
        {
            return await callAsync("status-check", licence, customerInfo);
        }

        public static async Task<APIResponse> StatusCheckAsync(UnlockDetailsSnapshot credentials)
        {
            var product = UnlockCodeHelper.GetProduct(credentials.UnlockCode);
            if (!product.HasValue || !UnlockCodeHelper.IsValidCode(credentials.UnlockCode, product.Value))
            {
                return new APIResponse
                {
                    Status = "code-product mismatch",
                    Message = "Unlock code is invalid"
                };
            }

            return await StatusCheckAsync(credentials.UnlockCode, credentials.Domain);
        }

        private static async Task<APIResponse> callAsync(string action, string licenceCode, string customerInfo)
        {
            if (string.IsNullOrEmpty(action)) throw new ArgumentException($"'{nameof(action)}' cannot be null or empty.", nameof(action));
            if (string.IsNullOrEmpty(licenceCode)) throw new ArgumentException($"'{nameof(licenceCode)}' cannot be null or empty.", nameof(licenceCode));

            try
            {
                // The server address is resolved on every call, so a changed ServerAddress applies
                // to the next request.
                var domain = WebHelpers.UseLiveOrDebug(ServerAddress, "http://localhost");

                // If the reachability check fails, nothing is sent and an offline-style server
                // error is returned.
                if (!WebHelpers.CanReachWebSite(domain))
                {
                    return new APIResponse
                    {
                        Status = "server error",
                        IsServerError = true,
                        Message = $"We can't connect to {domain}. Please check you're online. Sometimes it helps to swap to your phone's hot-spot."
                    };
                }

                using (var client = httpClientGetter())
                {
                    // A request that times out throws a TaskCanceledException, which is an
                    // OperationCanceledException and lands in the outer catch.
                    client.Timeout = TimeSpan.FromMinutes(5);

                    // Only customerInfo is URL-encoded; it is sent as the domain parameter.
                    var parameters = $"?woo_sl_action={action}&licence_key={licenceCode}&domain={System.Web.HttpUtility.UrlEncode(customerInfo)}";
                    var response = await client.GetAsync(domain + parameters);
                    if (!response.IsSuccessStatusCode)
                    {
                        return new APIResponse
                        {
                            Status = "server error",
                            IsServerError = true,
                            Message = "Server didn't respond to the request properly. Please try again or contact support."
                        };
                    }

                    var content = await response.Content.ReadAsStringAsync();
                    // A reply that is not a JSON array of responses makes this throw, which the
                    // outer catch turns into a server error.
                    var responses = JsonConvert.DeserializeObject<APIResponse[]>(content);
                    if (!responses.CountIs(1))
                    {
                        return new APIResponse
                        {
                            Status = "not one response",
                            IsServerError = true,
                            Message = "Unknown data received from the server"
                        };
                    }

                    // For an unsuccessful reply the raw content is logged, and any logging failure
                    // is swallowed so it cannot change the returned response.
                    try
                    {
                        if (!responses[0].IsSuccess)
                            CommonLib.Telemetry.Info(content);
                    }
                    catch (Exception) { }

                    return responses[0];
                }
            }
            catch (Exception e)
            {
                // WebException and OperationCanceledException are not reported to telemetry, while
                // every other exception is. All exceptions return the same offline response.
                if (!(e is System.Net.WebException) && !(e is OperationCanceledException))
                    CommonLib.Telemetry.TrackException(e);

                return new APIResponse
                {
                    Status = "server error",
                    IsServerError = true,
                    Message = "You are offline or there was an error sending the request."
                };
            }
        }
    }
}
