using System;
using System.Collections.Concurrent;
using System.Text;
using Microsoft.Extensions.Logging;

namespace QuasaRo.Common.Html
{
	/// <summary>
	/// Class to render media
	/// </summary>
	public static class MediaRenderer
	{
		/// <summary>
		/// Keyed by renderer Id; registering a renderer with an existing Id replaces the earlier
		/// one, and every render looks its renderer up here.
		/// </summary>
		private static readonly ConcurrentDictionary<string, IMediaRenderer> Renderers = new ConcurrentDictionary<string, IMediaRenderer>();
		private static ILogger _logger;
		private static Uri _resourceServiceUri;

		/// <summary>
		/// Re-evaluated on each access until a logger is returned, so logging starts once LogUtil
		/// has been created, and stays null while debug logging is off.
		/// </summary>
		private static ILogger Logger => _logger ?? (_logger = Extensions.LogUtil.Logger("MediaRenderer"));

		private static Uri ResourceServiceUri
		{
			get
			{
				if (_resourceServiceUri == null)
				{
					// Built once and kept; later changes to MediaRendererResourceServiceUrl are
					// not seen. The trailing slash makes relative resource paths resolve beneath
					// the service path.
					_resourceServiceUri = new Uri(Lib.Web.VirtualPathUtility.AppendTrailingSlash(Extensions.QuasaRoCommonConfigUtil.Options.MediaRendererResourceServiceUrl), UriKind.RelativeOrAbsolute);
				}
				return _resourceServiceUri;
			}
		}

		/// <summary>
		/// Snapshot of the script and style tags of every renderer registered when it was built.
		/// The combined string lists each URL only once per resource type, in registration order.
		/// </summary>
		internal class RenderResourceCache
		{
			private readonly string _cachedResources;

			/// <summary>
			/// Returns null for an unknown renderer Id and for a renderer that needs no resources.
			/// </summary>
			public string this[string id] => _individualCacheDictionary.ContainsKey(id) ? _individualCacheDictionary[id] : null;

			public override string ToString()
			{
				return _cachedResources;
			}

			// Dict of <rendererId, cachedHtmlString>
			private readonly System.Collections.Generic.Dictionary<string, string> _individualCacheDictionary = new System.Collections.Generic.Dictionary<string, string>();

			public RenderResourceCache()
			{
				var sb = new StringBuilder();
				var resourceTypeDict = new System.Collections.Generic.Dictionary<RenderResourceType, System.Collections.Generic.Dictionary<string, Boolean>>();
				foreach (var r in MediaRenderer.Renderers.Values)
				{
					var resources = r.GetResourceList();
					if (resources == null || resources.Count == 0)
					{
						_individualCacheDictionary.Add(r.Id, null);
						continue;
					}
					var isb = new StringBuilder();
					foreach (var resource in resources)
					{
						System.Collections.Generic.Dictionary<string, Boolean> urlDict;
						if (resourceTypeDict.TryGetValue(resource.Type, out var potentialUrlDict))
						{
							urlDict = potentialUrlDict;
						}
						else
						{
							urlDict = new System.Collections.Generic.Dictionary<string, Boolean>();
							resourceTypeDict.Add(resource.Type, urlDict);
						}
						var resourceUrlString = resource.Url.ToString();
						// A URL already emitted by an earlier renderer is skipped, so that
						// renderer's own entry omits it and a page never loads the same file
						// twice.
						if (urlDict.ContainsKey(resourceUrlString)) continue;
						urlDict.Add(resourceUrlString, true);
						if (!resource.Url.IsAbsoluteUri)
						{
							resourceUrlString = MediaRenderer.ResourceServiceUri.ToString().TrimEnd('/') + "/" + resource.Url.ToString().TrimStart('/');
						}
						if (MediaRenderer.UrlReplacer != null)
						{
							resourceUrlString = MediaRenderer.UrlReplacer(resourceUrlString);
						}
						switch (resource.Type)
						{
							case RenderResourceType.JavaScript:
								isb.AppendLine($"<script src=\"{resourceUrlString}\"></script>");
								break;
							case RenderResourceType.Stylesheet:
								isb.AppendLine($"<link rel=\"stylesheet\" href=\"{resourceUrlString}\"/>");
								break;
							default:
								// Only scripts and stylesheets can be rendered; any other resource
								// type stops the whole cache from being built.
								throw new ArgumentOutOfRangeException();
						}
					}
					var resourceHtml = isb.ToString();
					sb.Append(resourceHtml);
					_individualCacheDictionary.Add(r.Id, resourceHtml);
				}
				_cachedResources = sb.ToString();
			}
		}

		private static RenderResourceCache _resourceCache;

		#region Initializers
		/// <summary>
		/// Built-in renderers; a host can replace any of them by registering another renderer with
		/// the same Id.
		/// </summary>
		static MediaRenderer()
		{
			RegisterRenderer(new LegacyAzureMediaPlayerEmbedMediaRenderer());
			RegisterRenderer(new Html5VideoRenderer());
			RegisterRenderer(new ImageRenderer());
			RegisterRenderer(new AnchorRenderer());
			RegisterRenderer(new Html.YouTubeRenderer());
			RegisterRenderer(new Html.LantavanPlayEmbedMediaRenderer());
			RegisterRenderer(new Html.LantavanPlayMediaRenderer());
		}
		#endregion

		/// <summary>
		/// Function that will be called before rendering a resource url.
		/// </summary>
		public static Func<string, string> UrlReplacer { get; set; }

		/// <summary>
		/// Sets default renderer
		/// </summary>
		public static void SetDefaultRenderer(Data.Media media)
		{
			// An explicitly chosen renderer is never overwritten.
			if (media == null) return;
			if (media.RendererId != null) return;
			if (media is Data.Video)
			{
				// Videos with the YouTube content type get the YouTube renderer; all other videos
				// get the HTML5 video renderer.
				media.RendererId = media.ContentType == Html.YouTubeRenderer.YouTubeContentType ? YouTubeRenderer.RendererId : Html5VideoRenderer.RendererId;
				return;
			}
			// Non-video media with an unlisted content type, including a null one, fall back to a
			// plain link.
			media.RendererId = media.ContentType switch
			{
				"image/gif" => ImageRenderer.RendererId,
				"image/jpeg" => ImageRenderer.RendererId,
				"image/jpg" => ImageRenderer.RendererId,
				"image/png" => ImageRenderer.RendererId,
				"image/svg+xml" => ImageRenderer.RendererId,
				"image/webp" => ImageRenderer.RendererId,
				_ => AnchorRenderer.RendererId
			};
		}

		/// <summary>
		/// Renders a media object anchor&lt;a/&gt;, image :&lt;img/&gt;, Media Player &lt;iframe/&gt; according to what the media needs
		/// </summary>
		/// <param name="media"></param>
		/// <param name="dynamic"></param>
		/// <returns></returns>
		public static string RenderMedia(Data.Media media, bool dynamic)
		{
			var context = new RenderContext(media);
			context.Set(ContextKey.Dynamic, dynamic);
			return Render(context);
		}

		/// <summary>
		/// Renders a media object anchor&lt;a/&gt;, image :&lt;img/&gt;, Media Player &lt;iframe/&gt; according to what the media needs
		/// </summary>
		/// <param name="media"></param>
		/// <returns></returns>
		public static string RenderMedia(Data.Media media)
		{
			var context = new RenderContext(media);
			return Render(context);
		}

		/// <summary>
		/// Renders a media object anchor&lt;a/&gt;, image :&lt;img/&gt;, Media Player &lt;iframe/&gt; according to what the media needs
		/// </summary>
		/// <param name="context"></param>
		/// <returns></returns>
		public static string Render(RenderContext context)
		{
			if (context == null) return null;
			// Without a renderer Id the media's stored Html is returned as is. An Id that matches
			// no registered renderer throws.
			return context.RendererId != null ? LookupRenderer(context.RendererId).Render(context) : context.DefaultHtml;
		}

		/// <summary>
		/// Register a renderer by its Id
		///	If the renderer is already registered, then it is replaced
		/// </summary>
		public static void RegisterRenderer(IMediaRenderer mediaRenderer)
		{
			if (mediaRenderer == null) throw new ArgumentNullException(nameof(mediaRenderer));
			var id = mediaRenderer.Id;
			if (id == null) throw new ArgumentNullException(nameof(mediaRenderer), "MediaRenderer " + mediaRenderer.GetType().FullName + " has no Id specified");
			// Drops the resource cache so that the next request rebuilds it with this renderer's
			// resources.
			_resourceCache = null;
			Renderers.AddOrUpdate(id, 
				key =>
				{
					var msg = "Adding media renderer " + key + " " + mediaRenderer.GetType().FullName;
					Logger?.LogTrace(msg);
					return mediaRenderer;
				}, 
				(key, oldRenderer) =>
				{
					var msg = "Replacing media renderer " + key + " " + oldRenderer?.GetType().FullName + " with " + mediaRenderer.GetType().FullName;
					Logger?.LogTrace(msg);
					return mediaRenderer;
				});
		}

		/// <summary>
		/// Returns the registered renderer from the supplied id
		/// Will throw an exception if no registered renderer is found
		/// </summary>
		/// <exception cref="QuasaRoException">Throws exception if id does not match a registered renderer</exception>
		private static IMediaRenderer LookupRenderer(string id)
		{
			if (Renderers.TryGetValue(id, out var r))
			{
				return r;
			}
			throw new QuasaRoException("Supplied id " + id + " does not match a registered renderer");
		}

		/// <summary>
		/// Returns only the tags this renderer needs that no earlier-registered renderer already
		/// needed, or null if it needs none.
		/// </summary>
		public static string RenderResources(string rendererId)
		{
			return ResourceCache[rendererId];
		}
		public static string RenderResources()
		{
			return ResourceCache.ToString();
		}

		private static RenderResourceCache ResourceCache => _resourceCache ?? (_resourceCache = new RenderResourceCache());

		public static string GetDirectRenderer(string rendererId)
		{
			// For an embedded (iframe) renderer, returns the Id of the renderer that plays the
			// same media directly; any other Id is returned unchanged.
			var r = GetRenderer(rendererId) as Html.IEmbeddedMediaRenderer;
			return r != null ? r.DirectMediaRendererId : rendererId;
		}

		/// <summary>
		/// Returns the registered renderer from the supplied id
		/// Or null if no registered renderer with the supplied id is found
		/// </summary>
		public static IMediaRenderer GetRenderer(string rendererId)
		{
			if (string.IsNullOrEmpty(rendererId)) return null;
			return Renderers.TryGetValue(rendererId, out var r) ? r : null;
		}
	}
}
