/*
 * Checks unlock-code validation, demo expiry, and the response to a refused activation. The last
 * test runs LicenceServerStandIn on a free loopback port and points the static
 * WordpressLicenceAPI.ServerAddress at it. It restores the previous address in a finally block so
 * the change does not outlast the test.
 */
using System;
using System.Threading.Tasks;
using System.Net;
using System.Net.Sockets;
using CommonLib.HelperCode;
using LicenceServer;
using UnlockLib;
using Xunit;

namespace GradeDesign.Tests.UnlockLib
{
    public class UnlockTests
    {
        [Fact]
        public void CodeWithBadChecksumIsRejected()
        {
            const string code = "dabcdefa";    // right product letter and characters, wrong last (checksum) character

            // ValidateCode returns a message, and IsValidCode must agree with it by rejecting the
            // same code.
            Assert.Equal("Invalid code (Typo?)", UnlockCodeHelper.ValidateCode(code, SolroraSoftwareNames.SOLRORADesign1));
            Assert.False(UnlockCodeHelper.IsValidCode(code, SolroraSoftwareNames.SOLRORADesign1));
        }

        [Fact]
        public void ExpiredDemoIsNotActive()
        {
            // The two ages bracket the demo period: one day after DemoFrom is still a demo, ten
            // days after is not.
            var expired = new UnlockDetailsSnapshot { IsDemo = true, DemoFrom = DateTime.Now.AddDays(-10) };
            var running = new UnlockDetailsSnapshot { IsDemo = true, DemoFrom = DateTime.Now.AddDays(-1) };

            Assert.False(expired.IsDealerDemo);
            Assert.False(expired.IsActive(SolroraSoftwareNames.SOLRORADesign1));
            Assert.True(running.IsDealerDemo);
        }

        [Fact]
        public async Task LicenceServerStandInRefuses()
        {
            // Binding to port 0 lets the system pick a free port, and stopping the listener frees
            // that port for the server to take.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var address = WordpressLicenceAPI.ServerAddress;
            using (var server = new LicenceServerStandIn(port))
            {
                try
                {
                    WordpressLicenceAPI.ServerAddress = server.Address;
                    var response = await WordpressLicenceAPI.ActivateAsync("dabcdefa", "someone");

                    // A refusal comes back as a failed response that is not a server error, and it
                    // carries the status code from the server's reply.
                    Assert.False(response.IsSuccess);
                    Assert.False(response.IsServerError);
                    Assert.Equal("e002", response.StatusCode);
                }
                finally
                {
                    WordpressLicenceAPI.ServerAddress = address;
                }
            }
        }
    }
}
