/*
 * Holds a token with its secret, the pair OAuthHeader signs with.
 */
using System;

namespace JohnDeereInterface {
    public class OAuthToken {
        public string Token { get; set; }
        public string Secret { get; set; }

        public OAuthToken(String token, string secret) {
            this.Token = token;
            this.Secret = secret;
        }
    }
}
