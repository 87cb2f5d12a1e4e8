/*
 * Builds the URLs and the client-side script block that a media property editor needs on a
 * WebForms page. Paths to the bundled scripts, styles and editor page hang off
 * EPiServerCommonPath, which is looked up through a named virtual path provider. The QuasaRo UI
 * address comes from client configuration and is resolved against RequestUrl.
 * GenerateMediaPropertyClientScript gathers these values, with translated messages from the
 * subclass's Translate, into one startup script. That script is registered at most once per page.
 * Some values are cached per instance and some in static fields.
 */
using System;
using System.Configuration;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using System.Web.UI;
using QuasaRo.Client;
using QuasaRo.Client.Configuration;
using QuasaRo.Common;
using QuasaRo.Common.Web;

namespace QuasaRo.EPiServer.Common.Helpers
{
    public abstract class ScriptHelperBase
    {
        /// <summary>
        /// Key under which the startup script is registered and checked, together with the current
        /// HttpContext's runtime type; both calls must use the same pair.
        /// </summary>
        protected const string OpenQuasaRoJsKey = "OpenQuasaRoScript";
        /// <summary>
        /// Name of the virtual path provider whose virtual path becomes EPiServerCommonPath.
        /// </summary>
        protected internal const string Providername = "QuasaRoEPiServerCMS";

        public const string DefaultImage = @"images/propertymedia-default.png";
        
        private readonly IVirtualPathHandler _virtualPathHandler;
        private readonly IEPiServerSettings _episerverSettings;
        private readonly IHttpContextBaseFactory _httpContextBaseFactory;
        /// <summary>
        /// Static cache: the first computed value is reused by every instance afterwards, as is
        /// _defaultIconUrl.
        /// </summary>
        private static string _editorUrl;
        private string _epiServerCommonPath;
        private static string _defaultIconUrl;
        private Uri _requestUri;

        #region BaseUriProperties
        /// <summary>
        /// Not cached, so each read goes back to the configuration and, for relative values, to
        /// RequestUrl.
        /// </summary>
        public Uri QuasaRoUrl
        {
            get
            {
                string uiPath = ClientConfigurationSection.Instance.QuasaRoUiUrl;
                if (string.IsNullOrEmpty(uiPath))
                {
                    uiPath = "QuasaRo";
                }
                // The trailing slash makes later relative resolution keep the last segment, so
                // "QuasaRo" is treated as a folder rather than as a file name.
                var url= VirtualPathUtility.AppendTrailingSlash(uiPath);
                if (Uri.IsWellFormedUriString(url, UriKind.Absolute))
                {
                    return new Uri(url, UriKind.Absolute);
                }
                if (Uri.IsWellFormedUriString(url, UriKind.Relative))
                {
                    return new Uri(new Uri(RequestUrl, url).LocalPath, UriKind.Relative);
                }

                // {0} receives the slashed value and {1} the configuration key name.
                throw new QuasaRoException("Malformed url for QuasaRo ui. Change the quasaro.client/appSettings/add[@key='{1}']. Current value: '{0}'", url, "quasaRoUiUrl");
            }
        }

        /// <summary>
        /// An external ui is indicated only by a non-empty configured url; the "QuasaRo"
        /// fallback counts as internal.
        /// </summary>
        public static bool QuasaRoUiIsExternal
        {
            get
            {
                return !string.IsNullOrEmpty(ClientConfigurationSection.Instance.QuasaRoUiUrl);
            }
        }

        public Uri QuasaRoUiAuthUrl
        {
            get
            {
                // With no external UI configured, QuasaRoUrl comes from the relative "QuasaRo"
                // fallback, so the relative branch below gives for example
                // "/app/QuasaRo/account/authenticate".
                if (QuasaRoUiIsExternal)
                {
                    return null;
                }
                // An absolute url contributes only its path so that authUrl stays a relative path
                // which new Uri then resolves against QuasaRoUrl.
                var path = QuasaRoUrl.IsAbsoluteUri ? QuasaRoUrl.LocalPath : QuasaRoUrl.ToString();
                var authUrl = VirtualPathUtility.AppendTrailingSlash(path)+ "account/authenticate";
                if (QuasaRoUrl.IsAbsoluteUri)
                {
                    return new Uri(QuasaRoUrl, authUrl);
                }
                return new Uri(authUrl, UriKind.Relative);
            }
        }

        public Uri QuasaRoCoreProxyUrl
        {
            get
            {
                // Resolves "quasarows/" against the request url and keeps only the local path,
                // giving a site-relative proxy url such as "/app/quasarows/".
                return new Uri(new Uri(RequestUrl, "quasarows/").LocalPath, UriKind.Relative);
            }
        }
        #endregion

        public string EditorUrl
        {
            // Lazily combines the common path with the editor page, for example "/util/common/"
            // gives "/util/common/scripts/editor.html".
            get { return _editorUrl ?? (_editorUrl = VirtualPathUtility.Combine(VirtualPathUtility.AppendTrailingSlash(EPiServerCommonPath), "scripts/editor.html")); }
        }

        public virtual string EPiServerCommonPath
        {
            get
            {
                // Computed once per instance; a missing provider throws
                // ConfigurationErrorsException on every read until it is configured.
                if (_epiServerCommonPath == null)
                {
                    var provider = _virtualPathHandler.GetProvider(Providername);
                    if (provider == null)
                        throw new ConfigurationErrorsException(string.Format("The virtual path provider {0} is not defined in episerver.config", Providername));
                    _epiServerCommonPath = _virtualPathHandler.VirtualPathForProvider(provider);
                }
                return _epiServerCommonPath;
            }
            
        }

		[Obsolete(@"This will be removed in next major release. Replaced by internal property IdpBaseUri.")]
		public string IdpVppVirtualPath
        {
            get { return null; }
        }

        public string DefaultIconUrl
        {
            get { return _defaultIconUrl ?? (_defaultIconUrl = VirtualPathUtility.Combine(VirtualPathUtility.AppendTrailingSlash(EPiServerCommonPath), DefaultImage)); }
        }

        public Uri RequestUrl
        {
            // Cached per instance from the current HTTP context and the configured site URL; later
            // changes to the context are not reflected.
            get { return _requestUri ?? (_requestUri = WebApplicationUtil.GetCurrentApplicationUri(_httpContextBaseFactory.Current, _episerverSettings.SiteUrl, null)); }
        }

        /// <summary>
        /// Supplies localized text for the resource keys used in the generated script; a null
        /// result is emitted as the JavaScript literal null by QuoteString.
        /// </summary>
        protected abstract string Translate(string key);

        protected ScriptHelperBase(IVirtualPathHandler virtualPathHandler, IEPiServerSettings ePiServerSettings, IHttpContextBaseFactory httpContextBaseFactory)
        {
            _virtualPathHandler = virtualPathHandler;
            _episerverSettings = ePiServerSettings;
            _httpContextBaseFactory = httpContextBaseFactory;
        }

        public void GenerateMediaPropertyClientScript(string pageLangId)
        {
            var page = HttpContext.Current.Handler as Page;
            // Does nothing outside WebForms pages and on repeat calls for the same page, so the
            // script appears once however many properties call this.
            if (page == null || page.ClientScript.IsStartupScriptRegistered(HttpContext.Current.GetType(), OpenQuasaRoJsKey))
            {
                return;
            }


            // The format placeholders are numbered out of output order: the tags come first in the
            // order css {19}, jQuery {13}, json2 {0}, jQuery UI {1}, fancybox {18}, UiCallback
            // {2}, PropertyMediaCommon {3}, Client {8}, spin {16}, and jQuery.noConflict {17}
            // comes last. The doubled braces are literal braces for the msg object. A new value
            // needs the next free index, 28, and must be quoted with QuoteString if it is a
            // string.
            var mediaPropertyManagerScript = string.Format(
@"{19}{13}{0}{1}{18}{2}{3}{8}{16}
<script type=""text/javascript""><!--
	QuasaRo.PropertyMediaCommon.uri={4};
	QuasaRo.PropertyMediaCommon.clearConfirmMessage={5};
	QuasaRo.PropertyMediaCommon.defaultIconUri={6};
	QuasaRo.PropertyMediaCommon.editorUri={7};
	QuasaRo.PropertyMediaCommon.ivCoreProxy={9};
	QuasaRo.PropertyMediaCommon.mediaUrlBase={14};
	QuasaRo.PropertyMediaCommon.ivUiAuthUrl={15};
	QuasaRo.PropertyMediaCommon.publishingIdentifier={27};
	QuasaRo.PropertyMediaCommon.msg={{
		editorDisabledOriginalFormatNotSupported:{10},
		editorDisabledOriginalToSmall:{11},
		editorDisabledNoAccessToMedia:{12},
        editorWidthInputLabel:{20},
		editorHeightInputLabel:{21},
		editorOkButtonText:{22},
		editorCancelButtonText:{23},
		editorWarningIconText:{24},
        editorReloadButtonText:{25},
        editorLoadErrorText: {26}
	}};
//--></script>{17}",
                GenerateScriptForSource("scripts/json2.js"),
                GenerateScriptForSource("scripts/jquery-ui-1.7.3.custom.min.js"),
                GenerateScriptForSource("scripts/QuasaRo.UiCallback.js"),
                GenerateScriptForSource("scripts/QuasaRo.PropertyMediaCommon.js"),
                QuoteString(GetQuasaRoUiInsertUrl(pageLangId)),
                QuoteString(Translate("/quasaroepiservercms/propertymedia/clearconfirm")),
                QuoteString(DefaultIconUrl),
                QuoteString(EditorUrl),
                string.Format("<script type='text/javascript' src='{0}'></script>", VirtualPathUtility.Combine(VirtualPathUtility.AppendTrailingSlash(EPiServerCommonPath), "scripts/QuasaRo.Client.js")),
                QuoteString(QuasaRoCoreProxyUrl.ToString()),
                QuoteString(Translate("/quasaroepiservercms/propertymediaeditor/editorDisabledOriginalFormatNotSupported")),
                QuoteString(Translate("/quasaroepiservercms/propertymediaeditor/editorDisabledOriginalToSmall")),
                QuoteString(Translate("/quasaroepiservercms/propertymediaeditor/editorDisabledNoAccessToMedia")),
                GenerateScriptForSource("scripts/jquery-1.6.1.min.js"),
                QuoteString(ClientConfigurationSection.Instance.DefaultMediaUrlBase),
                QuoteString(QuasaRoUiAuthUrl == null ? null : QuasaRoUiAuthUrl.ToString()),
                GenerateScriptForSource("scripts/spin-min.js"),
                "<script>var iv_jQuery = $.noConflict(true);</script>",
                GenerateScriptForSource("scripts/jquery.fancybox-1.3.4.pack.js"),
                GenerateStyleLinkForSource("Styles/jquery.fancybox-1.3.4.css"),
                QuoteString(Translate("/quasaroepiservercms/editorpopup/editorWidthInputLabel")),
                QuoteString(Translate("/quasaroepiservercms/editorpopup/editorHeightInputLabel")),
                QuoteString(Translate("/quasaroepiservercms/editorpopup/editorOkButtonText")),
                QuoteString(Translate("/quasaroepiservercms/editorpopup/editorCancelButtonText")),
                QuoteString(Translate("/quasaroepiservercms/editorpopup/editorWarningIconText")),
                QuoteString(Translate("/quasaroepiservercms/editorpopup/editorReloadButtonText")),
                QuoteString(Translate("/quasaroepiservercms/editorpopup/editorLoadErrorText")), QuoteString(ClientFactory.SdkPublishIdentifier));

            // Registers under the same type and key that the IsStartupScriptRegistered check above
            // uses.
            page.ClientScript.RegisterStartupScript(HttpContext.Current.GetType(), OpenQuasaRoJsKey, mediaPropertyManagerScript);
        }

        public Uri GetQuasaRoUiUrl(string pageLangId)
        {
            // UiLang is the two-letter code of the current thread's UI culture, for example "sv".
            string insertUrl = string.Format("?PageLang={0}&UiLang={1}", pageLangId, Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName);

            if (QuasaRoUrl.IsAbsoluteUri)
            {
                // A reference that is only a query keeps the base path and replaces only its
                // query, so the absolute UI path is preserved.
                return new Uri(QuasaRoUrl, insertUrl);
            }
            // Plain string concatenation; QuasaRoUrl already ends with a slash, giving for
            // example "/app/QuasaRo/?PageLang=en&UiLang=sv".
            return new Uri(QuasaRoUrl + insertUrl, UriKind.Relative);
        }

        public string GetQuasaRoUiInsertUrl(string pageLangId)
        {
            if (QuasaRoUiIsExternal)
            {
                // An external UI is reached through the ivui.aspx page under the common path, with
                // the UI address URL-encoded in the u parameter.
                var ivuiUrl = VirtualPathUtility.Combine(VirtualPathUtility.AppendTrailingSlash(EPiServerCommonPath), "scripts/ivui.aspx");
                var queryString = string.Format("?PageLang={0}&UiLang={1}&u={2}", pageLangId, Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName, HttpUtility.UrlEncode(QuasaRoUrl.ToString()));
                return ivuiUrl+queryString;
            }

            return GetQuasaRoUiUrl(pageLangId).ToString();
        }

        public string GenerateStyleLinkForSource(string relativeCssPath)
        {
            return GenerateTagForSource("<link rel=\"stylesheet\" href=\"{0}\" type=\"text/css\" />", VirtualPathUtility.Combine(VirtualPathUtility.AppendTrailingSlash(EPiServerCommonPath), relativeCssPath));
        }

        public string GenerateScriptForSource(string relativeScriptPath)
        {
            return GenerateTagForSource("<script type='text/javascript' src='{0}'></script>", VirtualPathUtility.Combine(VirtualPathUtility.AppendTrailingSlash(EPiServerCommonPath), relativeScriptPath));
        }

        /// <summary>
        /// Inserts the path, combined with EPiServerCommonPath, into the tag's {0} placeholder.
        /// </summary>
        protected string GenerateTagForSource(string tag, string relativePath)
        {
            return string.Format(tag, VirtualPathUtility.Combine(VirtualPathUtility.AppendTrailingSlash(EPiServerCommonPath), relativePath));
        }

        /// <summary>
        /// Produces a JavaScript single-quoted literal; for example it's becomes 'it\'s'. Only
        /// single quotes are escaped, and null becomes the bare literal null.
        /// </summary>
        public static string QuoteString(string value)
        {
            if (value == null)
            {
                return "null";
            }
            return "'" + value.Replace("'", "\\'") + "'";
        }
    }
}
