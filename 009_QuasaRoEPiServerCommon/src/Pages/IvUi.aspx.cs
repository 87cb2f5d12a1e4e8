/*
 * Builds the address and origin that the page gives its markup for showing the QuasaRo UI. OnLoad
 * passes the request's query string to ParseRequest, which resolves parameter u, takes
 * TargetOrigin from it and carries every other parameter onto QuasaRoUiUrl.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Web;
using System.Web.UI;
using QuasaRo.Common;

namespace QuasaRo.EPiServer.Common.Pages
{
    /// <summary>
    /// Page to display in QuasaRo UI
    /// </summary>
    public class IvUi : Page
    {
        /// <summary>
        /// Gets the QuasaRo URL.
        /// </summary>
        /// <value>The QuasaRo URL.</value>
        protected internal string QuasaRoUiUrl { get; private set; }

        /// <summary>
        /// Gets the origin of the QuasaRo UI url
        /// </summary>
        protected internal string TargetOrigin { get; private set; }

        /// <summary>
        /// Raises the <see cref="E:Load"/> event.
        /// </summary>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        protected override void OnLoad(EventArgs e)
        {
            // Parsing runs before base.OnLoad raises Load, so Load handlers already see both
            // properties; an invalid u throws and stops the request.
            ParseRequest(Request.QueryString);
            base.OnLoad(e);
        }

        /// <summary>
        /// Translates query parameters to QuasaRo url
        /// <remarks>
        /// Throws <see cref="QuasaRoException"/> if parameter u is not a well formed uri string
        /// </remarks>
        /// </summary>
        /// <param name="queryString"></param>
        internal void ParseRequest(NameValueCollection queryString)
        {
            var url = queryString["u"];
            Uri quasaRoUri;
            // A missing u fails both checks and throws; a relative u is resolved against the
            // current request URL only to find the origin.
            if (Uri.IsWellFormedUriString(url, UriKind.Absolute))
                quasaRoUri = new Uri(url, UriKind.Absolute);
            else if (Uri.IsWellFormedUriString(url, UriKind.Relative))
                quasaRoUri = new Uri(Request.Url, url);
            else
                throw new QuasaRoException("Parameter u is not a well formed uri string");

            TargetOrigin = quasaRoUri.Scheme + Uri.SchemeDelimiter + quasaRoUri.Authority;

            var ivQuery = HttpUtility.ParseQueryString(string.Empty);
            // Parameter u is dropped in any letter case, so U is left out too.
            var allKeys = queryString.AllKeys
                .Where(key => !string.Equals(key, "u", StringComparison.CurrentCultureIgnoreCase));
            foreach (var key in allKeys)
            {
                ivQuery.Add(key, queryString[key]);
            }
            // Example: u=/ui&lang=en&id=5 gives /ui?lang=en&id=5, keeping the relative form rather
            // than the resolved one.
            if (ivQuery.Count > 0)
                url += "?" + ivQuery;

            QuasaRoUiUrl = url;
        }
    }
}
