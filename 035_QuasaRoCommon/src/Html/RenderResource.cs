/*
 * Names a script or stylesheet that a renderer needs. MediaRenderer prefixes relative URLs with
 * its resource service base.
 */
using System;

namespace QuasaRo.Common.Html
{
	[Serializable]
	public class RenderResource
	{
		public Uri Url { get; set; }
		public RenderResourceType Type { get; set; }
		public RenderResource()
		{
		}
		public RenderResource(RenderResourceType type,String url)
		{
			Type = type;
			Url = new Uri(url, UriKind.RelativeOrAbsolute);
		}
	}
}
