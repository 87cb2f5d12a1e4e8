using System.Collections.Generic;
using QuasaRo.Common.Lib.Collections;

namespace QuasaRo.Common.Html
{
	/// <summary>
	/// Renders an media that uses the Lantavan Play embed media player
	/// </summary>
	public class LantavanPlayEmbedMediaRenderer : IEmbeddedMediaRenderer
	{
		public const string RendererId = "770D5A54-96C9-49A0-9661-0DA9B8E62FA7";

		public string Id => RendererId;

		/// <summary>
		/// The Renderer that can ran the media in a direct/native mode 
		/// </summary>
		public string DirectMediaRendererId => LantavanPlayMediaRenderer.RendererId;

		// Each iframe has it own version of LantavanPlay javascript so no extra js is required
		public IList<RenderResource> GetResourceList() => null;

		private const string DefaultStyle = @"border: 0;";
		/// <summary>
		/// Renders the src of the Lantavan Play embed media renderer using the supplied RenderContext
		/// </summary>
		public string Render(RenderContext context)
		{
			var iframe = new HtmlTagWriter("iframe", HtmlClosingTag.End);

			var setup = LantavanPlaySetupOptions.Create(context);
			var query = setup.ToNameValueCollection().ToQuery();

			var url = context.CreateEmbedUrl();
			// The query holds only options that differ from their defaults; when none differ, the
			// bare embed URL is used.
			if (!string.IsNullOrEmpty(query))
				url += "?" + query;

			// Only fills in the border style when none is given, and does so by writing it back
			// into the caller's context.
			if (string.IsNullOrEmpty(context.Get(ContextKey.Style)))
			{
				context.Set(ContextKey.Style, DefaultStyle);
			}
			iframe.SetStandardAttributes(context);
			iframe.SetIfExists("width", context.Get(ContextKey.Width));
			iframe.SetIfExists("height", context.Get(ContextKey.Height));
			iframe.SetIfExists("src", url);
			iframe.SetAttribute("allowfullscreen", null);
			
			// LS #9562 HTML5 autoplay with AJAX
			var allowValue = "fullscreen *";
			// The iframe must allow autoplay as well, or the browser blocks autoplay inside it.
			if (setup.Autoplay)
			{
				allowValue += ";autoplay";
			}
			iframe.SetAttribute("allow", allowValue);

			return iframe.ToString();
		}
	}
}
