/*
 * These tests exercise JdRestClient and Resources against a PlatformServer on a local URL. xUnit
 * builds a new instance per test, so each test starts its own server in the constructor and
 * disposes it afterwards. The constructor sets a token pair with SetAccessToken2 and points the
 * client at the server's ApiUrl. Resources are created by posting an organization and following
 * the named links from GetLinks to fields, boundaries, files and field operations. Results are
 * read back with GetObject or GetWholeListNoPaging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FarmPlatform;
using JohnDeereInterface;
using JohnDeereInterface.Jd.JdStructures;
using Newtonsoft.Json;
using Xunit;

namespace GradeDesign.Tests.JohnDeereInterface
{
    /// <summary>
    /// The REST client against the loopback platform stand-in (stubs/FarmPlatform).
    /// </summary>
    public class JdRestClientTests : IDisposable
    {
        private readonly PlatformServer _server = new PlatformServer();
        private readonly JdRestClient _client;

        public JdRestClientTests()
        {
            _server.Start();
            _client = new JdRestClient(CallingAppsSettings.OurAppIds.ADAPT, null, null) { ApiUrl = _server.ApiUrl };
            _client.SetAccessToken2("token", "refresh");
        }

        public void Dispose()
        {
            _server.Dispose();
        }

        private string postOrganization(string name)
        {
            // The returned string is the new organization's URL, which later tests pass to
            // GetLinks and compare with a boundary's owningOrganization link.
            return _client.PostJSON(_server.ApiUrl + "/organizations", JsonConvert.SerializeObject(new { name }));
        }

        [Fact]
        public void ListsOrganizationsOverTwoPages()
        {
            foreach (var name in new[] { "North", "South", "East" })
                postOrganization(name);

            // A page size of 2 with three organizations forces a second page, so this passes only
            // if GetWholeListNoPaging follows on past the first page and keeps the posting order.
            var orgs = _client.GetWholeListNoPaging<JdOrganizationItem>(
                JdParameterHelper.AddJDParameterToUrl(_server.ApiUrl + "/organizations", "count", "2"));

            Assert.Equal(new[] { "North", "South", "East" }, orgs.Select(o => o.Name));
            // The pair set in the constructor through SetAccessToken2 leaves the client reporting
            // OAuth2.
            Assert.True(_client.IsOauth2);
        }

        [Fact]
        public void PostedFieldBoundaryReadsBack()
        {
            var org = postOrganization("Farm org");
            // GetLinks returns the resource's links keyed by relation name, so "fields" is where a
            // field is posted for this organization.
            var field = _client.PostJSON(_client.GetLinks(org)["fields"], "{\"name\": \"Paddock 1\"}");
            var boundary = new JdBoundaryItem
            {
                Name = "Boundary",
                Active = true,
                Multipolygons = new[]
                {
                    new Multipolygon
                    {
                        Rings = new List<Rings>
                        {
                            new Rings { Passable = true, Points = new List<Points> { new Points { Lat = -27.5, Lon = 151.9 }, new Points { Lat = -27.6, Lon = 152.0 }, new Points { Lat = -27.5, Lon = 152.1 } } }
                        }
                    }
                }
            };

            var location = _client.PostJSON(_client.GetLinks(field)["boundaries"], JsonConvert.SerializeObject(boundary));
            var back = _client.GetObject<JdBoundaryItem>(location, true, "application/vnd.deere.axiom.v3+json");
            var listed = _client.GetWholeListNoPaging<JdBoundaryItem>(_client.GetLinks(field)["boundaries"]);

            Assert.True(back.Active);
            Assert.Equal(new[] { 151.9, 152.0, 152.1 }, back.Multipolygons[0].Rings[0].Points.Select(p => p.Lon));
            Assert.Equal(back.Id, listed.Single().Id);
            // This shows the boundary URL returned by the post carries a link back to the
            // organization it was created under.
            Assert.Equal(org, _client.GetLinks(location)["owningOrganization"]);
        }

        [Fact]
        public void UploadedFileReadsBackUnderItsCleanedName()
        {
            var org = postOrganization("Files org");
            var resources = new Resources(_client);
            var content = new byte[] { 0x50, 0x4B, 3, 4, 1, 2, 3 };

            // The name contains ':' and '?', and the second assertion shows both are dropped from
            // the stored file name.
            var fileUrl = resources.UploadFile(_client.GetLinks(org)["files"], "my:design?.zip", content);

            Assert.Equal(content, resources.GetFile(fileUrl));
            Assert.Equal("mydesign.zip", resources.GetObject<JdFileItem>(fileUrl).Name);
        }

        [Fact]
        public void ARequestWithoutATokenIsRefused()
        {
            // This client never had SetAccessToken2 called, so its request carries no token and
            // the server answers 401, which starts the exception message.
            var signedOut = new JdRestClient(CallingAppsSettings.OurAppIds.ADAPT, null, null) { ApiUrl = _server.ApiUrl };

            var e = Assert.Throws<System.Net.Http.HttpRequestException>(() => signedOut.GetLinks());
            Assert.StartsWith("401", e.Message);
        }

        [Fact]
        public void FieldOperationWithFractionalRatesReadsBack()
        {
            var org = postOrganization("Spray org");
            _client.PostJSON(_client.GetLinks(org)["fieldOperations"],
                "{\"fieldOperationType\": \"application\", \"product\": {\"name\": \"Mix\", \"rate\": {\"value\": 12.5, \"unitId\": \"l1ha-1\"}, \"components\": [{\"name\": \"Water\", \"rate\": {\"value\": 0.75, \"unitId\": \"l1ha-1\"}}]}}");

            var operation = _client.GetWholeListNoPaging<JdFieldOperation>(_client.GetLinks(org)["fieldOperations"]).Single();

            // The rates 12.5 and 0.75 must come back exactly, so fractional values are not
            // truncated on the way through.
            Assert.Equal(12.5, operation.product.rate.value);
            Assert.Equal(0.75, operation.product.components.Single().rate.value);
        }

        [Fact]
        public void TokensWithoutStoragePathStayInMemory()
        {
            var resources = new Resources(_client);

            // The Resources object here is built without a token storage path, so the new pair is
            // only held by the object and read straight back.
            resources.AccessToken2("new token", "new refresh");

            Assert.Equal("new token", resources.GetAccessToken2());
        }

        [Fact]
        public async System.Threading.Tasks.Task RefusedCodeKeepsTheStoredTokens()
        {
            // WellKnown is static and API_URL is per instance, and both are set by reflection so
            // that callback talks to the local server.
            typeof(Resources).GetField("WellKnown").SetValue(null, _server.WellKnownUrl);
            var resources = new Resources(_client);
            typeof(Resources).GetField("API_URL").SetValue(resources, _server.ApiUrl);

            // The stand-in answers 400 {"error": "invalid_grant"} for a code it did not give out.
            await Assert.ThrowsAsync<System.Net.Http.HttpRequestException>(() => resources.callback("unknown code"));

            // After the failed exchange, the token is still the one set in the constructor.
            Assert.Equal("token", resources.GetAccessToken2());
        }
    }
}
