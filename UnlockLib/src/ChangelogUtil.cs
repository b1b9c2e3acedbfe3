/*
 * Fetches the changelog for a product version from a web endpoint. The Version overload turns the
 * version into a string and forwards it to the string overload. That overload picks the live or
 * debug root, sends a GET carrying the product's character code and the version, and unwraps a
 * JSON reply that holds either a changelog or an error.
 */
using CommonLib.HelperCode;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UnlockLib.HelperCode;

namespace UnlockLib
{
  public static class ChangelogUtil
  {
    private static readonly string _webRootDebug = @"http://localhost:59722";
    private static readonly string _webRootProd = @"http://www.vendor.example";

    /// <summary>
    /// Gets us the html for the changelog for the given software product
    /// </summary>
    /// <param name="product"></param>
    /// <param name="version"></param>
    /// <returns></returns>
    public static async Task<string> Download(SolroraSoftwareNames product, System.Version version)
    {
      return await Download(product, version.ToString());
    }

    public static async Task<string> Download(SolroraSoftwareNames product, string version)
    {
      string webroot = WebHelpers.UseLiveOrDebug(_webRootProd, _webRootDebug, true);
      using (var hc = new HttpClient())
      {
        // The product enum is cast to char, so its underlying value goes out as a single
        // character, the same character that starts an unlock code.
        var url = $"{webroot}/dealer/actions/GetChangelog.ashx?product={(char)product}&version={version}";
        string response = await hc.GetStringAsync(url);
        var get = JsonConvert.DeserializeObject<GetChangelogResponse>(response);
        // A non-empty Error field is raised as an InvalidOperationException, so callers never get
        // an empty changelog in its place.
        if (!string.IsNullOrEmpty(get.Error)) throw new System.InvalidOperationException(get.Error);
        return get.Changelog;
      }
    }
  }
}
