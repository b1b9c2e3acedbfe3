/*
 * OAuth request-token parameters; the callback defaults to an empty string.
 */
namespace MyJdApi.Desktop.Structures.EndPointParameters
{
    public class RetrieveRequestTokenParameters
    {
        public string oauth_callback = "";
    }
}
