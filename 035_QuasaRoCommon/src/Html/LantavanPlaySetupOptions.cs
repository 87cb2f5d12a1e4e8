using System;
using System.Collections.Specialized;
using QuasaRo.Common.Lib.Collections;
using QuasaRo.Common.Serialization;

namespace QuasaRo.Common.Html
{
	/// <summary>
	/// Setup options for LantavanPlay.setup()
	/// </summary>
	[Serializable]
	public class LantavanPlaySetupOptions
	{
		/// <summary>
		/// Determines if player should output debug logging to the browser console.
		/// </summary>
		public bool Debug { get; set; }

		/// <summary>
		/// Determines whether or not playback will begin when player loads.
		/// </summary>
		public bool Autoplay { get; set; }

		/// <summary>
		/// Determines if player should show its control bar.
		/// </summary>
		public bool Controls { get; set; } = true;

		/// <summary>
		/// Determines if player should be rendered muted, or with its default volume.
		/// </summary>
		public bool Muted { get; set; }

		/// <summary>
		/// Determines if player should allow fullscreen transition.
		/// </summary>
		public bool DisableFullscreen { get; set; }

		/// <summary>
		/// Determines if the player should show a subtitle/CC menu for text tracks and select the active language.
		/// </summary>
		public bool DisableTextTracks { get; set; }

		/// <summary>
		/// Sets the active text track language after the player is initialized. It is not recommended that this string matches
		/// the following string set in the JSON Manifest (ie: "en" not "en-US") as this will conflict with the language
		/// any available choices
		/// </summary>
		public string ActiveTextTrackLanguage { get; set;}

		/// <summary>
		/// This property helps guarantee that the video will be able to change bitrates at most N seconds from the current
		/// playback time. This can be useful if you have sequences in your stream that can show up regardless of ABR playback
		/// (i.e. bumper videos, play-throughs, endcards).
		/// Default value is 4 seconds.
		/// </summary>
		public double? KeyFrameInterval { get; set; }

		/// <summary>
		/// Determines if the video should repeat after it ends.
		/// </summary>
		public bool Loop { get; set; }

		/// <summary>
		/// Do not display default spinner (loading) graphic in the middle of the video
		/// </summary>
		public bool DisableLoaderIcon { get; set; }

		/// <summary>
		/// URL of an optional poster image
		/// </summary>
		[Newtonsoft.Json.JsonIgnore]
		public string Poster { get; set; }

		/// <summary>
		/// Control the behavior for iframe based renderers
		/// </summary>
		public EmbedResizeMode EmbedResizeMode { get; set;}

		/// <summary>
		/// Renders the init background & loader icon in the same pass as JavaScript setup occurs
		/// However it does mean the background & icon
		/// Will make element peak through
		/// do not use this option if you already desire to hide the initial video element via CSS until JS is set up
		/// Use as last resort if init background CSS is fairly odd and you do not already hide the element
		/// </summary>
		public bool DisplayDuringInit { get; set; }

		/// <summary>
		/// Either a named color eg "purple", "#FF00FF", rgb(255,0,255), or rgba(255,0,255,255)
		/// </summary>
		public string InitBackground { get; set; }

		/// <summary>
		/// Language for Player JavaScript
		/// At this time only en is supported.
		/// </summary>
		public string Lang { get; set; }

		/// <summary>
		/// wrapper class for rendering
		/// </summary>
		[Newtonsoft.Json.JsonIgnore]
		public string Skin { get; set; }

		/// <summary>
		/// iOS inline play option
		/// </summary>
		public bool PlaysInline { get; set; }
		/// <summary>
		/// Renderers emit data-options = setup.ToJson() which contains manifestUrl
		/// </summary>
		public string ManifestUrl { get; set; }

		/// <summary>
		/// Default quality - will prevent bitrates higher than this value if set
		/// </summary>
		public int? DefaultQuality { get; set; }

		/// <summary>
		/// Json (in camelCase same as JS)
		/// </summary>
		public string ToJson()
		{
			// Poster and Skin carry JsonIgnore, so they appear in the query string but not in the
			// JSON.
			return JsonConverter.CamelCase.Serialize(this);
		}

		/// <summary>
		/// Converts from a render context to setup options
		/// </summary>
		public static LantavanPlaySetupOptions Create(RenderContext context)
		{
			// Every option falls back to the value of a fresh instance, so the defaults are kept
			// in the property initializers, such as Controls being true.
			var defaultOptions = new LantavanPlaySetupOptions();

			var setupOptions = new LantavanPlaySetupOptions()
			{
				Autoplay = context.Get(ContextKey.Autoplay, defaultOptions.Autoplay),
				Controls = context.Get(ContextKey.Controls, defaultOptions.Controls),
				Debug = context.Get(ContextKey.Debug, defaultOptions.Debug),
				ActiveTextTrackLanguage = context.Get(ContextKey.ActiveTextTrackLanguage),
				DisableTextTracks = context.Get(ContextKey.DisableTextTracks, defaultOptions.DisableTextTracks),
				DisableFullscreen = context.Get(ContextKey.DisableFullscreen, defaultOptions.DisableFullscreen),
				Muted = context.Get(ContextKey.Muted, defaultOptions.Muted),
				Loop = context.Get(ContextKey.Loop, defaultOptions.Loop),
				DisableLoaderIcon = context.Get(ContextKey.DisableLoaderIcon, defaultOptions.DisableLoaderIcon),
				EmbedResizeMode = context.Get(ContextKey.EmbedResizeMode, Html.EmbedResizeMode.Default),
				DisplayDuringInit = context.Get("DisplayDuringInit", defaultOptions.DisplayDuringInit),
				InitBackground = context.Get("InitBackground"),
				Poster = context.Get(ContextKey.Poster),
				Lang = context.Get(ContextKey.Lang),
				Skin = context.Get(ContextKey.Skin),
				PlaysInline = context.Get(ContextKey.PlaysInline,defaultOptions.PlaysInline),
				DefaultQuality = context.Get<int?>("DefaultQuality", null),
			};

			return setupOptions;
		}

		/// <summary>
		/// Converts to NameValueCollection
		/// Will be appended to media url in iframe src 
		/// </summary>
		public NameValueCollection ToNameValueCollection()
		{
			// Comparing against a fresh instance keeps default values out of the iframe query,
			// which keeps the URL short.
			var defaultOptions = new LantavanPlaySetupOptions();

			var collection = new NameValueCollection();
			
			collection.AddCamelIfDiffers("Autoplay", Autoplay, defaultOptions.Autoplay);
			collection.AddCamelIfDiffers("Controls", Controls, defaultOptions.Controls);
			collection.AddCamelIfDiffers("Debug", Debug, defaultOptions.Debug);
			collection.AddCamelIfDiffers("ActiveTextTrackLanguage", ActiveTextTrackLanguage);
			collection.AddCamelIfDiffers("DisableTextTracks", DisableTextTracks, defaultOptions.DisableTextTracks);
			collection.AddCamelIfDiffers("DisableFullscreen", DisableFullscreen, defaultOptions.DisableFullscreen);
			collection.AddCamelIfDiffers("Muted", Muted, defaultOptions.Muted);
			collection.AddCamelIfDiffers("Poster", Poster);
			collection.AddCamelIfDiffers("Loop", Loop, defaultOptions.Loop);
			collection.AddCamelIfDiffers("DisableLoaderIcon", DisableLoaderIcon, defaultOptions.DisableLoaderIcon);
			// Sent as its numeric value, not its name.
			collection.AddCamelIfDiffers("EmbedResizeMode", (int)EmbedResizeMode, (int)defaultOptions.EmbedResizeMode);
			collection.AddCamelIfDiffers("DisplayDuringInit", DisplayDuringInit, defaultOptions.DisplayDuringInit);
			collection.AddCamelIfDiffers("InitBackground", InitBackground);
			collection.AddCamelIfDiffers("Lang", Lang);
			collection.AddCamelIfDiffers("Skin", Skin);
			collection.AddCamelIfDiffers("PlaysInline", PlaysInline, defaultOptions.PlaysInline);
			collection.AddCamelIfDiffers("DefaultQuality", DefaultQuality);
			return collection;
		}


		/// <summary>
		/// Parses the supplied json to an instance. Supports json with upper case or lower case json attributes.
		/// </summary>
		public static bool TryParse(string data, out LantavanPlaySetupOptions options)
		{
			// Empty or whitespace input counts as success and gives the default options.
			if (string.IsNullOrWhiteSpace(data))
			{
				options = new LantavanPlaySetupOptions();
				return true;
			}
			try
			{
				options = JsonConverter.CamelCase.Deserialize<LantavanPlaySetupOptions>(data);
				return true;
			}
			catch
			{
				options = null;
				return false;
			}
		}
	}
}
