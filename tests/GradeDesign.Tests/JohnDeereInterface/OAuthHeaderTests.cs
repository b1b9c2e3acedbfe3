/*
 * Signs two requests with the timestamp pinned to one value and checks that their OAuth nonces
 * differ, so a unique nonce cannot come from the clock alone.
 */
using System.Text.RegularExpressions;
using JohnDeereInterface;
using Xunit;

namespace GradeDesign.Tests.JohnDeereInterface
{
    public class OAuthHeaderTests
    {
        // Both requests are signed within the same second.
        private class OneSecondHeader : OAuthHeader
        {
            public OneSecondHeader() : base("app", "app secret") => SetAccessCredentials("token", "token secret");

            protected override string GenerateTimeStamp() => "1700000000";
        }

        [Fact]
        public void TwoRequestsInOneSecondCarryDifferentNonces()
        {
            var header = new OneSecondHeader();
            // Pulls the quoted oauth_nonce value out of the generated header text.
            string nonce() => Regex.Match(header.GetAuthorizationHeader("GET", "https://example.com/platform/organizations"), "oauth_nonce=\"([^\"]+)\"").Groups[1].Value;

            Assert.NotEqual(nonce(), nonce());
        }
    }
}
