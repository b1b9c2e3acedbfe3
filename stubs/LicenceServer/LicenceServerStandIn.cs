// Stand-in for the licence server behind UnlockLib.WordpressLicenceAPI (its WooCommerce software-licence
// API), which can't be had here. A loopback HTTP listener that ALWAYS refuses: every request gets the
// answer the real server gives for an unknown licence key. It never activates or confirms a licence.
// Point the "LicenceServerAddress" app setting (or WordpressLicenceAPI.ServerAddress) at Address.
using System;
using System.Net;
using System.Text;

namespace LicenceServer
{
    public sealed class LicenceServerStandIn : IDisposable
    {
        private const string REFUSAL = "[{\"status\":\"error\",\"status_code\":\"e002\",\"message\":\"Invalid licence key\"}]";
        private readonly HttpListener _listener = new HttpListener();

        public string Address { get; }

        public LicenceServerStandIn(int port)
        {
            Address = "http://localhost:" + port;
            _listener.Prefixes.Add(Address + "/");
            _listener.Start();
            _listener.BeginGetContext(onRequest, null);
        }

        private void onRequest(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.EndGetContext(result);
                _listener.BeginGetContext(onRequest, null);
            }
            catch (Exception)
            {
                return;     // listener closed
            }

            var body = Encoding.UTF8.GetBytes(REFUSAL);
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        public static void Main(string[] args)
        {
            using (var server = new LicenceServerStandIn(args.Length > 0 ? int.Parse(args[0]) : 8080))
            {
                Console.WriteLine("Licence server stand-in (refuses every licence) at " + server.Address + "; Enter stops it.");
                Console.ReadLine();
            }
        }
    }
}
