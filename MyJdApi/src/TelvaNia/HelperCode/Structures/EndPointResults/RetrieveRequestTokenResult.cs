/*
 * OAuth request-token response with a token, secret and url, plus the inherited Error.
 */
using MyJdApi.Desktop.Structures;

namespace TelvaNia.HelperCode.Structures.EndPointResults
{
    public class RetrieveRequestTokenResult : Result
    {
        public string token;

        public string secret;

        public string url;
    }
}
