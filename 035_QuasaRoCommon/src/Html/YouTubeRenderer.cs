using System.Collections.Generic;

namespace QuasaRo.Common.Html
{
	/// <summary>
	/// Renderer for YouTube
	/// Direct embedding of YouTube video at https://www.youtube.com/watch?v=ih6DC01x6Pw
	///		https://www.youtube.com/embed/ih6DC01x6Pw
	/// Created from share https://youtu.be/ih6DC01x6Pw
	///		https://youtu.be/embed/ih6DC01x6Pw
	/// VideoUrl for YouTube is set to marker https://www.youtube.com/watch?v={0} where 0 is the videoId
	/// YouTube is sloppy: Getting the video without www works at www.youtube.com/watch?v=ih6DC01x6Pw but not for the embedding
	/// </summary>
	public class YouTubeRenderer : IMediaRenderer
	{
		public const string YouTubeContentType = "video/YouTube";
		public const string RendererId = "65456BEE-FF46-4631-A724-21E73E5A6A62";

		public string Id => RendererId;

		public string Render(RenderContext context)
		{
			var tag = new HtmlTagWriter("iframe", HtmlClosingTag.End);
			tag.SetStandardAttributes(context);
			// The media URL is used directly as the iframe src, so it must already be an
			// embeddable address.
			tag.SetAttribute("src", context.Get(ContextKey.Url));
			tag.SetIfExists("width", context.Get(ContextKey.Width));
			tag.SetIfExists("height", context.Get(ContextKey.Height));
			tag.SetAttribute("frameborder", "0");
			return tag.ToString();
		}

		/// <summary>
		/// YouTube iframes need no extra script or style tags.
		/// </summary>
		public IList<RenderResource> GetResourceList() => null;
	}
}
