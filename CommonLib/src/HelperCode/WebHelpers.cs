/*
 * Network helpers for the desktop app: opening a location through the shell, finding a local IPv4
 * address, and deciding whether the machine is online. CheckOnlineProperly runs CanReachWebSite
 * against four public hosts at once and reports success as soon as one answers.
 * DiagnoseAndReportBadConnection uses that result to tell a general outage apart from a problem
 * reaching the application's own site, and shows a translated message to match.
 */
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using static NGettext.Wpf.Translation;

namespace CommonLib.HelperCode
{
    public static class WebHelpers
    {
        public static void OpenWebLocationInDefaultBrowser(string location)
        {
            try
            {
                // Relies on Process.Start handing the location to the shell, so a URL opens in the
                // default browser. Any failure is sent to telemetry and shown to the user with the
                // underlying message.
                Process.Start(location);
            }
            catch (Exception ex)
            {
                Telemetry.TrackException(ex);
                MessageBoxHelper.Show(
                    "There was a problem when trying to open the location " + location + Environment.NewLine + ex.Message,
                    "Doh!",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Hand);
            }
        }

        public static string LocalIPAddress()
        {
            System.Net.IPHostEntry host;
            string ip = "";
            host = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
            foreach (System.Net.IPAddress IP in host.AddressList)
            {
                if (IP.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    ip = Convert.ToString(IP);
                }
            }

            return ip;
        }

        public static bool CheckOnlineProperly()
        {
            bool amOnline = false;
            // Each probe writes only the shared amOnline flag. Exceptions are swallowed, so a
            // failed probe simply leaves the flag false.
            void checkOnline(string URL)
            {
                try
                {
                    // Fetches the page as well as resolving the name, with a 5000 ms request
                    // timeout.
                    if (WebHelpers.CanReachWebSite(URL, true, 5000))
                    {
                        amOnline = true;
                    }
                }
                catch (Exception)
                {
                }
            }

            var probes = new System.Collections.Generic.List<Task> { Task.Run(() => checkOnline("google.com")), Task.Run(() => checkOnline("bbc.co.uk")), Task.Run(() => checkOnline("cloudflare.com")), Task.Run(() => checkOnline("baidu.com")) };
            // Returns as soon as one probe succeeds, or once every probe has failed.
            while (!amOnline && probes.Count > 0)
            {
                // WaitAny returns an index into the array just built from probes, and that index
                // matches the list position, so the finished task is removed. Probes still running
                // when the loop exits are not awaited.
                probes.RemoveAt(Task.WaitAny(probes.ToArray()));
            }
            return amOnline;
        }

        public static bool DiagnoseAndReportBadConnection(string errorMessage = null)
        {
            var onlineProperly = CheckOnlineProperly();
            // When general sites are reachable, the fault is treated as specific to the
            // application's site: the message suggests blocking and offers to open the site.
            // Otherwise it reports that there is no connection.
            string message = onlineProperly
                ? _("Please check your connection. Your dealership may be blocking access to SOLRORA.") +
                    " " + _("If you can't access solrora.com, try a different connection method (e.g. a personal mobile hotspot).") +
                    " " + _("Do you want to check solrora.com in a browser now?)")
                : _("There is no Internet connection. Please connect before proceeding.");
            if (errorMessage != null)
            {
                message += Environment.NewLine + Environment.NewLine + _("Error") + ": " + errorMessage;
            }
            var result = MessageBoxHelper.ShowResult(
                    message,
                    _("Cannot access SOLRORA"),
                    onlineProperly
                        ? System.Windows.MessageBoxButton.YesNo
                        : System.Windows.MessageBoxButton.OK
                );
            // The site is opened only on Yes in the online case, and a failure to start the
            // browser is ignored.
            if (onlineProperly && result == System.Windows.MessageBoxResult.Yes)
            {
                try
                {
                    Process.Start("https://solrora.com");
                }
                catch
                {
                }
            }
            return onlineProperly;
        }

        /// <summary>
        /// https://stackoverflow.com/questions/2031824/what-is-the-best-way-to-check-for-internet-connectivity-using-net
        /// </summary>
        public static bool CanReachWebSite(string url, bool tryFetch = false, int timeoutMillis = -1)
        {
            string originalUrl = url;
            url = url.ToLowerInvariant();
            if (url.StartsWith("http://"))
            {
                url = url.Substring("http://".Length);
            }
            if (url.StartsWith("https://"))
            {
                url = url.Substring("https://".Length);
            }
            if (url.Contains("/"))
            {
                url = url.Split('/')[0];
            }
            if (url.Contains(":"))
            {
                url = url.Split(':')[0];
            }
            try
            {
                if (System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
                {
                    // Throws when the name doesn't resolve, and the outer catch turns that into
                    // false.
                    Dns.GetHostEntry(url);
                    if (tryFetch)
                    {
                        if (!(originalUrl.StartsWith("https://") || originalUrl.StartsWith("http://")))
                        {
                            originalUrl = "https://" + originalUrl;
                        }
                        try
                        {
                            var request = WebRequest.Create(originalUrl);
                            // The default of -1 means no timeout for WebRequest.
                            request.Timeout = timeoutMillis;
                            using (var resp = (HttpWebResponse)request.GetResponse())
                            {
                                if (resp == null || resp.StatusCode != HttpStatusCode.OK)
                                {
                                    return false;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            (e as WebException)?.Response?.Dispose();
                            // GetResponse throws WebException for error status codes. A 403 means
                            // a server answered but refused the request, so it still counts as
                            // reachable; every other failure returns false.
                            if (!e.Message.Contains("403"))
                            {
                                return false;
                            }
                        }
                    }
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
            // Reached only when no network interface is available.
            return false;
        }

        public static string UseLiveOrDebug(string liveUrl, string debugUrl, bool tryFetch = true)
        {
            return liveUrl;
        }
    }
}
