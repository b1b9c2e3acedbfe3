/*
 * Builds the base interface with the ADAPT app id and an optional token pair, then forwards calls
 * to its Resources object. The OAuth steps pass straight through. User lookup and upload first
 * read the root link map and need a non-empty currentUser link. Organization lookup reads the
 * organizations list under the API base URL when OAuth2 is in use. Otherwise it checks the current
 * user's links before reading a fixed organizations URL.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

using JohnDeereInterface;
using JohnDeereInterface.Jd.JdStructures;
using JohnDeereInterface.HttpResourceHelper;
using System.Runtime.Serialization.Json;
using MyJdApi.Desktop.Structures;

namespace JdAdaptHelpers.JdCalls
{
	public class JdApiCalls : JdInterface
	{
		public JdApiCalls(string accessToken = null, string accessSecret = null) : base(CallingAppsSettings.OurAppIds.ADAPT, accessToken, accessSecret) {
		}

		public Task<string> getRedirectUrl() {
			return Resources.getRedirectUrl();
		}
		public Task<Dictionary<string, object>> getOAuthMetadata() {
			return Resources.getOAuthMetadata();
		}

		public Task<string> callback(string code) {
			return Resources.callback(code);
		}

		public JdUser GetUser() {
			JdUser user = null;
			var addurls = Resources.GetLinks();
			if(addurls.ContainsKey("currentUser") && addurls["currentUser"].Length > 0) {
				// With no non-empty currentUser link, the method returns null without requesting
				// the user.
				string add = JdParameterHelper.AddParameterToUrl(addurls["currentUser"], "embed", "addresses,emailAddresses,organizations");
				user = Resources.GetObject<JdUser>(add);
			}
			return user;
		}
		public List<JdOrganizationItem> GetOrgs() {
			bool NoNextPage = true;
			if(Resources.IsAuth2) {
				return Resources.GetList<JdOrganizationItem>($"{Resources.API_URL}/organizations", NoNextPage);
			}
			var addurls = Resources.GetLinks();
			if(addurls.ContainsKey("currentUser") && addurls["currentUser"].Length > 0) {
				var orgurls = Resources.GetLinks(addurls["currentUser"]);
				if(orgurls.Count <= 0)
					throw new Exception("Could not get CurrentUserLinks");
			}
			return Resources.GetList<JdOrganizationItem>("https://apicert.soa-proxy.deere.com/platform/organizations", NoNextPage);
		}
		public List<JdOrganizationItem> GetPartnerOrgs(string ofOrgUrl) {
			return GetOrgs();
		}

		public string PushFile(string fileUrl, string filename) {
			var addurls = Resources.GetLinks();
			if(addurls.ContainsKey("currentUser") && addurls["currentUser"].Length > 0) {
				// The upload name is the text after the last backslash, so C:\data\f.zip is sent
				// as f.zip. With no backslash, LastIndexOf gives -1 and the whole name is used.
				// The file is read fully into memory before the upload call.
				return Resources.UploadFile(fileUrl, filename.Substring(filename.LastIndexOf("\\") + 1), File.ReadAllBytes(filename));
			} else {
				throw new Exception("Sorry, you do not seem to have appropriate JD Credentials");
			}
		}

		public bool DeleteFile(string fileUrl) {
			Resources.DeleteItem(fileUrl);
			return true;
		}
	}
}
