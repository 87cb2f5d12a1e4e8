/*
 * Emits a video element that client script turns into a player. The element carries an id, merged
 * CSS classes, the metadata URL in data-ivmdurl and the setup options as JSON in data-ivsetup,
 * with a paragraph of fallback text inside. When the context is marked Dynamic, an inline script
 * follows the element and calls setupAsync with the element's id. GetResourceList names the
 * stylesheets and scripts the player needs.
 */
namespace QuasaRo.Common.Html
{
    using System;
    using System.Collections.Generic;

    using QuasaRo.Common.Data;
    using QuasaRo.Common.Lib.Collections.Generic;
    using QuasaRo.Common.Lib.IO;

    [Obsolete("Azure Media Player is no longer supported. Use Lantavan Play Media Player instead")]
    public class AzureMediaPlayerMediaRenderer : IMediaRenderer
    {
        public const string RendererId = "CF2B805A-597A-4D46-87CA-90F3C9B9B50C";

        public const string NotSupportedText = "To view this video please enable JavaScript, and consider upgrading to a web browser that supports HTML5 video";

        public const string IvAmpVersion = "5.17.1";

        public string Id => RendererId;

        public string Render(RenderContext context)
        {
            // An id is needed so the optional setup script can find the element. A missing id is
            // replaced by a new GUID and stored back in the context before SetStandardAttributes
            // reads it.
            var id = context.Get(ContextKey.Id);

            if (string.IsNullOrWhiteSpace(id))
            {
                id = Guid.NewGuid().ToString();
                context.Set(ContextKey.Id, id);
            }

            var options = AzureMediaPlayerSetupOptions.Create(context);
            var tag = new HtmlTagWriter("video");
            tag.SetStandardAttributes(context);
            // This class value replaces the one SetStandardAttributes wrote. It lists the two
            // defaults, then the context's Class (which by now may include an embed resize class),
            // then Skin, and the quiet list drops repeats. Example: Class "amp-default-skin wide"
            // gives "azuremediaplayer amp-default-skin wide".
            var classList = new UniqueList<string>(quiet: true) { "azuremediaplayer", "amp-default-skin" };
            AddCssClasses(classList, context.Get(ContextKey.Class));
            AddCssClasses(classList, context.Get(ContextKey.Skin));
            tag.SetAttribute("class", classList.Join(" "));
            var url = context.Get(ContextKey.Url);
            url = PathUtil.EnsureExtension(url, "json");
            tag.SetAttribute("data-ivmdurl", url);
            tag.SetAttribute("data-ivsetup", options.ToJson());
            // Width and height go through SetAttribute rather than SetIfExists, so they are always
            // present, and a null value leaves a bare attribute.
            tag.SetAttribute("width", context.Get(ContextKey.Width));
            tag.SetAttribute("height", context.Get(ContextKey.Height));
            tag.SetIfExists("poster", context.Get(ContextKey.Poster));

            if (options.PlaysInline)
            {
                tag.SetAttribute("playsinline");
            }

            if (options.Controls)
            {
                tag.SetAttribute("controls");
            }

            if (options.Autoplay)
            {
                tag.SetAttribute("autoplay");
            }

            tag.SetAttribute("preload", "metadata");

            var p = tag.AppendChild("p");
            var notSupportedText = context.Get("NotSupportedText", NotSupportedText);
            p.AppendText(notSupportedText);

            var initializeScript = string.Empty;

            if (context.Get(ContextKey.Dynamic, false))
            {
                initializeScript = "<script type=\"text/javascript\">QuasaRo.AzureMediaPlayer.setupAsync(\"" + System.Web.HttpUtility.JavaScriptStringEncode(id) + "\");</script>";
            }

            return tag + initializeScript;
        }

        /// <summary>
        /// Splits on single spaces, so runs of spaces yield empty pieces, and those are skipped.
        /// Blank input adds nothing.
        /// </summary>
        private void AddCssClasses(UniqueList<string> list, string cssClasses)
        {
            if (string.IsNullOrWhiteSpace(cssClasses))
            {
                return;
            }

            foreach (var cssClass in cssClasses.Split(' '))
            {
                if (!string.IsNullOrWhiteSpace(cssClass))
                {
                    list.Add(cssClass);
                }
            }
        }

        public IList<RenderResource> GetResourceList()
        {
            var list = new[]
                         {
                             new RenderResource(RenderResourceType.Stylesheet, "amp/2.3.8/skins/amp-default/azuremediaplayer.min.css"),
                             new RenderResource(RenderResourceType.JavaScript, "amp/2.3.8/azuremediaplayer.min.js"),
                             new RenderResource(RenderResourceType.Stylesheet, $"ivamp/{IvAmpVersion}/civamp.min.css"),
                             new RenderResource(RenderResourceType.JavaScript, $"ivamp/{IvAmpVersion}/ivamp.min.js")
                         };
            return list;
        }
    }
}
