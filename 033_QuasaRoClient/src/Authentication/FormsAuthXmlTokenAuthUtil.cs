/*
 * Fetches a token string from an HTTP issuer page for the current ASP.NET user by forwarding that
 * user's forms authentication cookie. GetIssuerEndPoint maps a service address to the issuer page,
 * and GetToken calls that page, so it needs HttpContext.Current.
 */
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Security;
using QuasaRo.Client.Configuration;

namespace QuasaRo.Client.Authentication
{
	public class FormsAuthXmlTokenAuthUtil : AuthXmlTokenAuthUtilBase
	{
		public FormsAuthXmlTokenAuthUtil(ClientConfigurationSection configuration = null)
			: base(configuration)
		{
		}

		protected override Uri GetIssuerEndPoint(string url) {
			// Addresses that already point at the issuer page are used unchanged.
			if( url.IndexOf("httpissue.aspx",StringComparison.InvariantCultureIgnoreCase) >= 0) {
				return new Uri(url);
			}

			var match = Regex.Match(url,
				"(?<=/)(?:[^/]+/){2}issue.svc",
				RegexOptions.IgnoreCase);

			if (match.Success) {
				var wsUrl = url.Substring(0, match.Index);
				var wsUri = new Uri(wsUrl);
				var rUrl = VirtualPathUtility.AppendTrailingSlash(wsUri.AbsolutePath)
						   + "users/httpIssue.aspx";
				return new Uri(wsUri, rUrl);
			} else {
				throw new ApplicationException(
					"Unknown url " + url + ". Cannot find issue.svc in url");
			}
		}

		protected override string GetToken() {
			var url = IssuerEndPoint + "?realm="+ClientConfiguration.QuasaRoCore.CurrentAddress;
			var req = WebRequest.Create(url) as HttpWebRequest;
			if (req == null) throw new ApplicationException("Cannot create request for " + url);
			var currentRequest = HttpContext.Current.Request;
			// copy the forms authentication cookie from current request to new web request
			
			req.CookieContainer = new CookieContainer();
			var cookieCollection = currentRequest.Cookies;
			for( var index = 0; index < cookieCollection.Count; ++index) {
				var cookie = cookieCollection.Get(index);

				// Only the forms cookie is forwarded, and it is re-scoped to the issuer host so
				// the container sends it.
				if (FormsAuthentication.FormsCookieName != cookie.Name) 
					continue;
				var netCookie = new Cookie {
					Domain = req.RequestUri.Host,
					Expires = cookie.Expires,
					Name = cookie.Name,
					Path = cookie.Path,
					Secure = cookie.Secure,
					Value = cookie.Value
				};
				req.CookieContainer.Add(netCookie);
			}
			
			// The timeout is in milliseconds, about ten seconds.
			req.Timeout = 10001;
			var resp = req.GetResponse();
			try {
				using (var strea = new StreamReader(resp.GetResponseStream())
				) {
					// The whole response body is the token.
					return strea.ReadToEnd();
				}
			} finally {
				resp.Close();
			}
		}
	}
}
