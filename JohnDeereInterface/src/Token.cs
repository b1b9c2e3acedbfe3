namespace JohnDeereInterface
{
    /// <summary>
    /// The token endpoint's reply for OAuth 2 (authorization code and refresh grants).
    /// </summary>
    public class Token
    {
        public string access_token { get; set; }
        public string refresh_token { get; set; }
        public string token_type { get; set; }
        public long expires_in { get; set; }
    }
}
