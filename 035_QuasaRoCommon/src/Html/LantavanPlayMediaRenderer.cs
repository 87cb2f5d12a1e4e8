/*
 * Produces a video element that carries the player's setup options as JSON in data-options,
 * followed by an inline script that calls setupAsync with the element's id. The id is read from
 * the RenderContext, or generated and stored there, so the tag and the script agree on it. Setup
 * options come from LantavanPlaySetupOptions.Create, and the manifest URL is derived from the
 * context URL. The player script itself is listed by GetResourceList, for MediaRenderer to emit
 * separately.
 */
using System;
using System.Collections.Generic;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.Collections.Generic;
using QuasaRo.Common.Lib.IO;

namespace QuasaRo.Common.Html
{
	/// <summary>
	/// Renders an media that uses the Lantavan Play media player
	/// </summary>
	public class LantavanPlayMediaRenderer : IMediaRenderer
	{
		public const string RendererId = "D958AB20-FEFA-4DD3-A7DE-BDAE90D32E6D";
		private const string LantavanPlayerVersion = "1.2";

		public string Id => RendererId;

		public const string NotSupportedText = "To view this video please enable JavaScript, and consider upgrading to a web browser that supports HTML5 video";

		/// <summary>
		/// Generates html for the video tag and LantavanPlay.setupAsync() call
		/// LantavanPlay.js should be loaded via a script tag in the document
		/// MediaRenderer.RenderResources() can be used for this
		/// </summary>
		public string Render(RenderContext context)
		{
			var playerId = context.Get(ContextKey.Id);
			if (string.IsNullOrWhiteSpace(playerId))
			{
				// The 'p' prefix makes the generated id start with a letter, e.g. 'p' followed by
				// the GUID text. Storing it in the context means a later render of the same
				// context reuses the id.
				playerId = $"p{Guid.NewGuid()}";
				context.Set(ContextKey.Id, playerId);
			}

			var setup = LantavanPlaySetupOptions.Create(context);

			var output = new HtmlTagWriter("video", HtmlClosingTag.End);
			output.SetStandardAttributes(context);

			// Classes from the context and then the skin follow the two base classes. For example,
			// Class 'a  b' and Skin 'x' give 'video-js vjs-waiting a b x'.
			var @class = new UniqueList<string>(true, 16)
			{
				"video-js",
				"vjs-waiting"
			};
			AddCssClasses(@class, context.Get(ContextKey.Class));
			AddCssClasses(@class, context.Get(ContextKey.Skin));
			output.SetAttribute("class", @class.Join(" "));

			var url = context.Get(ContextKey.Url);
			if (!string.IsNullOrWhiteSpace(url))
			{
				// The manifest URL is the media URL with a json extension ensured. A blank Url
				// leaves ManifestUrl unset.
				url = PathUtil.EnsureExtension(url, "json");
				setup.ManifestUrl = url;
			}

			// This must come after ManifestUrl is assigned, because the JSON is a snapshot of the
			// setup options at this point.
			output.SetAttribute("data-options", setup.ToJson());
			output.SetAttribute("width", context.Get(ContextKey.Width));
			output.SetAttribute("height", context.Get(ContextKey.Height));
			output.SetIfExists("poster", context.Get(ContextKey.Poster));
			if (setup.PlaysInline)
			{
				output.SetAttribute("playsinline", null);
			}
			if (setup.Controls)
			{
				output.SetAttribute("controls", null);
			}
			if (setup.Autoplay)
			{
				output.SetAttribute("autoplay", null);
			}
			output.SetAttribute("preload", "metadata");

			var p = output.AppendChild("p", HtmlClosingTag.End);
			// A context entry named 'NotSupportedText' overrides the fallback paragraph that
			// browsers without video support display.
			var notSupportedText = context.Get("NotSupportedText", NotSupportedText);
			p.AppendText(notSupportedText);

			// The id can come from the context and is placed inside a quoted JavaScript string, so
			// it is encoded first.
			var call = "<script type=\"text/javascript\">" +
						"LantavanPlusPlay.Player.setupAsync(\"" + System.Web.HttpUtility.JavaScriptStringEncode(playerId) + "\");" +
				"</script>";
			var @return = output + call;
			return @return;
		}
		/// <summary>
		/// Splits on single spaces and skips empty pieces, so repeated spaces produce no empty
		/// class names. Null or blank input adds nothing.
		/// </summary>
		private void AddCssClasses(UniqueList<string> list, string cssClasses)
		{
			if (string.IsNullOrWhiteSpace(cssClasses)) return;
			var cssClassesArray = cssClasses.Split(' ');
			foreach (var cssClass in cssClassesArray)
			{
				if (!string.IsNullOrWhiteSpace(cssClass))
				{
					list.Add(cssClass);
				}
			}
		}

		/// <summary>
		/// The resources required for video to work with this renderer
		/// </summary>
		public IList<RenderResource> GetResourceList() 
			=> new []{ new RenderResource(RenderResourceType.JavaScript, "lantavanplusplay/"+ LantavanPlayerVersion + "/lantavan-player.js")};
	}
}
