/*
 * Holds a case-insensitive bag of string settings plus fields parsed from a media URL, passed from
 * MediaRenderer to each renderer. Simple values are stored via ToString and everything else as
 * camelCase JSON; Get<T> converts back according to the requested type. A context is filled from a
 * Media object, exported render data, a dictionary or a query string. UpdateFromUrl must run
 * before the Create*Url helpers, which build on its base URL, published flag and media key.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text.RegularExpressions;
using QuasaRo.Common.Lib.Reflection;
using QuasaRo.Common.Serialization;

namespace QuasaRo.Common.Html
{
	public class RenderContext
	{
		/// <summary>
		/// Keys ignore case, so 'width' and 'Width' share one slot, and a later Set replaces the
		/// earlier value.
		/// </summary>
		private readonly Dictionary<string,string> _dictionary = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

		public IEnumerable<string> Keys => _dictionary.Keys;
		public string RendererId { get; set; }
		public string DefaultHtml { get; set; }

		public string QuasaRoUrl { get; private set; }
		public bool PublishedMedia { get; private set; }
		public string Name { get; private set; }
		public string MediaKey { get; private set; }

		public RenderContext() { }

		public RenderContext(Data.Media media)
		{
			UpdateFromMedia(media);
		}

		public RenderContext(string renderData)
		{
			ImportRenderData(renderData);
		}

		public void UpdateFromMedia(Data.Media media)
		{
			RendererId = media.RendererId;
			DefaultHtml = media.Html;
			// Render data is imported first, so the URL, content type, name and positive
			// dimensions set afterwards overwrite any matching keys from it.
			ImportRenderData(media.RendererData);
			UpdateFromUrl(media.Url);
			Set(ContextKey.ContentType, media.ContentType);
			Set(ContextKey.Name, media.Name);
			if (!(media is Data.WebMedia wm)) return;
			if (wm.Width > 0) Set(ContextKey.Width,wm.Width.ToString());
			if (wm.Height > 0) Set(ContextKey.Height,wm.Height.ToString());
		}

		public void UpdateFromUrl(string mediaUrl)
		{
			var m = Regex.Match(mediaUrl, @"^(?<base>.*?/)(?<mediaType>(?:published)?media)/(?<mediaKey>[^/]+)/(?<name>.*)", RegexOptions.IgnoreCase);
			if (!m.Success) throw new ArgumentException("Supplied url is not a media url. /media/ or /publishedmedia/ segment not found");
			QuasaRoUrl = m.Groups["base"].Value;
			// 'publishedmedia' has 14 characters and 'media' has 5, so the group length tells the
			// two apart.
			PublishedMedia = m.Groups["mediaType"].Length == 14;
			MediaKey = m.Groups["mediaKey"].Value;
			Name = m.Groups["name"].Value;
			Set(ContextKey.Url, mediaUrl);
		}

		public void Set(string key, object value)
		{
			String s = null;
			if (value != null)
			{
				var t = value.GetType();
				// Strings, enums, bools and numbers are stored via ToString, so a boxed true
				// becomes 'True'; the bool overloads store 'true' instead. A null value is stored
				// as null.
				if (t == typeof(string) || t.IsEnum || t.IsValueType)
				{
					s = value.ToString();
				}
				else // Serialize into JSON
				{
					s = JsonConverter.CamelCase.Serialize(value);
				}
			}
			SetInner(key,s);
		}

		private void SetInner(string key, string value)
		{
			// Blank keys are dropped silently.
			if (string.IsNullOrWhiteSpace(key)) return;
			_dictionary[key] = (value);
		}

		public string Get(ContextKey key)
		{
			return Get<string>(key.ToString(), null);
		}

		public string Get(string key)
		{
			return Get<string>(key, null);
		}

		public void Set(ContextKey key, object value)
		{
			Set(key.ToString(), value);
		}

		public void Set(ContextKey key, bool value = true)
		{
			Set(key.ToString(), value.ToString().ToLowerInvariant());
		}

		public void Set(string key, bool value = true)
		{
			Set(key, value.ToString().ToLowerInvariant());
		}

		public T Get<T>(string key, T defaultValue = default(T))
		{
			// A missing key and a key stored as null both return defaultValue.
			String s = _dictionary.TryGetValue(key, out var str) ? str : null;
			if (s == null)
			{
				return defaultValue;
			}
			var t = typeof(T);
			// Strings come back exactly as stored, even when blank. For any other type, a blank
			// value yields defaultValue.
			if (t == typeof(string))
			{
				return (T)(object)s;
			}
			if (string.IsNullOrWhiteSpace(s))
			{
				return defaultValue;
			}
			// Nullable types are unwrapped first, so Get<int?>("DefaultQuality", null) turns '720'
			// into 720, while a non-numeric value throws.
			t = t.GetNullableValueType();
			if (t.IsEnum)
			{
				return (T)Lib.EnumUtil.Parse(t, s);
			}
			if (t.IsValueType)
			{
				return (T)Convert.ChangeType(s, t);
			}
			return JsonConverter.CamelCase.Deserialize<T>(s);
		}
		public T Get<T>(ContextKey key, T defaultValue = default(T))
		{
			return Get(key.ToString(), defaultValue);
		}

		public string ExportRenderData()
		{
			// Returns null rather than an empty JSON object when nothing is set.
			if (_dictionary.Count == 0) return null;
			return JsonConverter.CamelCase.Serialize(_dictionary);
		}

		public void ImportRenderData(string renderData)
		{
			if (string.IsNullOrWhiteSpace(renderData)) return;
			var dict = JsonConverter.CamelCase.Deserialize<Dictionary<string, string>>(renderData);
			UpdateFromDictionary(dict);
		}

		public string CreateMediaEndpointUrl(string mediaKeyAndName)
		{
			return QuasaRoUrl + (PublishedMedia ? "published" : "") + "media/" + mediaKeyAndName;
		}

		public string CreateEmbedUrl()
		{
			return QuasaRoUrl + "embed/" + (PublishedMedia ? "published" : "") + "media/" + MediaKey + "/";
		}
		public string CreateAuxiliaryContentUrl(string name)
		{
			return QuasaRoUrl + (PublishedMedia ? "published" : "") + "media/" + MediaKey + "/" + name;
		}

		public void UpdateFromDictionary(IDictionary<string, string> dict)
		{
			if (dict == null || dict.Count == 0) return;
			foreach (var k in dict.Keys)
			{
				// Values go through Set, so keys merge case-insensitively with existing entries
				// and blank keys are skipped.
				Set(k, dict[k]);
			}
		}

		public void UpdateFromNameValueCollection(NameValueCollection qs)
		{
			if (qs == null || qs.Count == 0) return;

			foreach (var key in qs.AllKeys)
			{
				// Entries without a name, such as a bare value in a query string, are skipped.
				if(string.IsNullOrWhiteSpace(key)) continue;
				Set(key, qs[key]);
			}
		}
	}
}
