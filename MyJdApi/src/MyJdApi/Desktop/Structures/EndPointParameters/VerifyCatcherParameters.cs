namespace MyJdApi.Desktop.Structures.EndPointParameters
{
    /// <summary>
    /// Verifier parameters for the OAuth
    /// </summary>
    public class VerifyCatcherParameters
    {
        public string oauth_verifier = "";

        public string oauth_token = "";
    }
}
