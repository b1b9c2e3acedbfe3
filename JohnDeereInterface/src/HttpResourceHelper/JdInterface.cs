namespace JohnDeereInterface.HttpResourceHelper
{
    /// <summary>
    /// Base for the per-app API callers: one REST client for the app and its OAuth 1 access token
    /// (none for OAuth 2), with the Resources built on it.
    /// </summary>
    public class JdInterface
    {
        public Resources Resources { get; }

        public JdInterface(CallingAppsSettings.OurAppIds app, string accessToken, string accessSecret)
        {
            var jdClient = new JdRestClient(app, accessToken, accessSecret);
            Resources = new Resources(jdClient);
            jdClient.ApiUrl = Resources.API_URL;
        }
    }
}
