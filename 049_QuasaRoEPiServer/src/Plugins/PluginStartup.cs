/*
 * Hooks the EPiServer page creating, saving and publishing events so that links in a page's
 * long-string properties pointing at internal media URLs are swapped for published ones.
 * Initialize works out the media base URL from configuration. The handler parses each value as
 * HTML and, for each attribute starting with the base plus Media/, publishes the media through the
 * media content service and rewrites the URL. A value is written back only when something changed,
 * and errors other than license errors are logged.
 */
using System;
using EPiServer;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.Core;
using EPiServer.Web;
using EPiServer.ServiceLocation;
using QuasaRo.Client.Configuration;
using QuasaRo.Common.Services;
using System.Web;
using EPiServer.Shell.Modules;
using log4net;
using QuasaRo.EPiServer.Plugins.QuasaRo;
using EPiServer.PlugIn;
using QuasaRo.Client.Extensions;
using HtmlAgilityPack;
using QuasaRo.EPiServer.MetaData;
using EPiServer.Editor.TinyMCE;
using QuasaRo.Client;

namespace QuasaRo.EPiServer.Plugins
{
    [InitializableModule]
    [ModuleDependency(typeof(InitializationModule))]
    public class PluginStartup : IInitializableModule
    {
        private IClient _client;

        private static readonly ILog Log = LogManager.GetLogger(typeof(PluginStartup));

        /// <summary>
        /// Created on first use from the SDK client factory. The internal setter lets another
        /// client be supplied before any page is processed.
        /// </summary>
        internal IClient Client
        {
            get
            {
                return _client ?? (_client = ClientFactory.GetSdkClient());
            }
            set
            {
                _client = value;
            }
        }

        private static string _mediaBaseUrl;
        /// <summary>
        /// Static, so it is shared by every instance. A non-empty value gains a trailing slash, and
        /// a change clears the cached InternalUrlStart so it is rebuilt from the new base. Setting
        /// the same value again does nothing.
        /// </summary>
        internal static string MediaBaseUrl
        {
            get { return _mediaBaseUrl; }
            set
            {
                if (_mediaBaseUrl != value)
                {
                    var url = value;
                    if (!string.IsNullOrEmpty(url) && !url.EndsWith("/"))
                    {
                        url += "/";
                    }

                    _mediaBaseUrl = url;
                    _internalUrlStart = null;
                }
            }
        }

        private static string _internalUrlStart;
        /// <summary>
        /// Prefix that marks a URL as internal: with a base of X/ it is X/Media/. Published URLs
        /// start with X/PublishedMedia/ instead, so links that were already rewritten never match
        /// again.
        /// </summary>
        private static string InternalUrlStart
        {
            get
            {
                return _internalUrlStart ?? (_internalUrlStart = MediaBaseUrl + "Media/");
            }
        }

        /// <summary>
        /// Initialize event which is called after module is loaded
        /// </summary>
        /// <param name="context">Event information</param>
        public void Initialize(InitializationEngine context)
        {
            context.InitComplete += (sender, args) =>
                {
                    TinyMceEditorSettingsInstaller.InstallIvButtonsIfMissing();
                };

            // One handler serves all three events. Running it twice on the same page changes
            // nothing further, because rewritten links no longer match InternalUrlStart.
            DataFactory.Instance.SavingPage += InstanceSavingPage;
            DataFactory.Instance.PublishingPage += InstanceSavingPage;
            DataFactory.Instance.CreatingPage += InstanceSavingPage;

            var mediaBaseUrl = ClientConfigurationSection.Instance.DefaultMediaUrlBase;
            if (string.IsNullOrEmpty(mediaBaseUrl))
            {
                // Without a configured media base, the media stream service under the core's
                // current address is used.
                mediaBaseUrl = ClientConfigurationSection.Instance.QuasaRoCore.CurrentAddress + "/MediaStreamService/";
            }

            if (!mediaBaseUrl.EndsWith("/"))
            {
                mediaBaseUrl += "/";
            }

            MediaBaseUrl = mediaBaseUrl;
        }

        void InstanceSavingPage(object sender, PageEventArgs e)
        {
            try
            {
                // When the event carries no page object, the page is loaded by PageLink. If that
                // yields null, the page is left as is.
                var page = e.Page ?? DataFactory.Instance.GetPage(e.PageLink);
                if (page == null)
                {
                    return;
                }

                foreach (PropertyData propertyData in page.Property)
                {
                    if (!propertyData.IsPropertyData)
                    {
                        continue;
                    }

                    var pLongString = propertyData as PropertyLongString;
                    if (pLongString == null)
                    {
                        continue;
                    }

                    var oValue = pLongString.Value;
                    // A null value becomes the empty string, for which the rewrite returns null
                    // and the property is left untouched.
                    var value = "";
                    if (oValue != null)
                    {
                        value = oValue.ToString(); ;
                    }

                    var replacedValue = ReplaceInternalLinksWithPublished(value);
                    if (replacedValue != null)
                    {
                        pLongString.Value = replacedValue;
                    }

                }
            }
            catch (Exception ex)
            {
                // Jump through if only license validation after period
                if (ex.IsLicenseException())
                {
                    throw;
                }

                // Any exception other than a license exception is logged and swallowed, so the
                // page operation continues with whatever properties were already rewritten.
                Log.Error("QuasaRo error on saving page ", ex);
            }
        }

        /// <summary>
        /// Uninitialize event which is called before plugin is being unloaded
        /// </summary>
        /// <param name="context">Event information</param>
        public void Uninitialize(InitializationEngine context)
        {

        }

        public void Preload(string[] parameters)
        {
        }

        internal string ReplaceInternalLinksWithPublished(string html)
        {
            // Returning null, here and when nothing matched, tells the caller to keep the original
            // value.
            if (string.IsNullOrEmpty(html))
            {
                return null;
            }

            var htmlDocument = new HtmlDocument();
            htmlDocument.LoadHtml(html);

            var replaced = ReplaceInternalLinksWithPublished(htmlDocument.DocumentNode);
            if (!replaced)
            {
                return null;
            }
            return htmlDocument.DocumentNode.InnerHtml;
        }

        private bool ReplaceInternalLinksWithPublished(HtmlNode node)
        {
            // Both loops visit every attribute and child without stopping at the first hit, so all
            // internal links in the tree are rewritten in one pass. result only reports whether
            // any were.
            bool result = false;
            if (node != null)
            {
                foreach (var attr in node.Attributes)
                {
                    if (ReplaceInternalLinksWithPublished(attr))
                    {
                        result = true;
                    }
                }

                foreach (var childNode in node.ChildNodes)
                {
                    if (ReplaceInternalLinksWithPublished(childNode))
                    {
                        result = true;
                    }
                }
            }

            return result;
        }

        private bool ReplaceInternalLinksWithPublished(HtmlAttribute attribute)
        {
            if (!IsInternalUrl(attribute.Value))
            {
                return false;
            }

            var publishedUrl = GetPublishedUrl(attribute.Value);
            attribute.Value = publishedUrl;
            return true;
        }

        private string GetPublishedUrl(string internalUrl)
        {
            var mediaContentService = this.Client.CreateChannel<IMediaContentService>();

            // For X/Media/ab/0123456789/pic.jpg the match gives optionalFlags ab/ and key
            // 0123456789. The key is ten or more letters, digits or commas directly before the
            // last path segment.
            var match = System.Text.RegularExpressions.Regex.Match(
                internalUrl, @"\/Media\/(?<optionalFlags>.*?\/)?(?<key>[a-z,0-9]{10,})\/[^\/]+$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // A URL that has the internal prefix but not this shape throws here, and
            // InstanceSavingPage catches and logs the exception.
            if (!match.Success)
            {
                throw new ArgumentException(string.Format("Supplied string is not an internal url: {0}", internalUrl), "internalUrl");
            }

            var key = match.Groups["key"];
            var mediaKey = key.Value;
            var optionalFlags = match.Groups["optionalFlags"].Value;

            // Takes everything after the key, slash included: /pic.jpg in the example, giving
            // X/PublishedMedia/ab/<published key>/pic.jpg.
            var extention = internalUrl.Substring(key.Index + key.Length);

            var publishedMediaKey = mediaContentService.PublishMedia(mediaKey, Client.PublishIdentifier);

            return MediaBaseUrl + "PublishedMedia/" + optionalFlags + publishedMediaKey + extention;
        }

        internal static bool IsInternalUrl(string value)
        {
            return value.StartsWith(InternalUrlStart, StringComparison.CurrentCultureIgnoreCase);
        }
    }
}
