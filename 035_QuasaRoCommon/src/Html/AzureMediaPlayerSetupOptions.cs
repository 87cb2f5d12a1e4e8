/*
 * Holds the player setup options and moves them between three forms. Create reads them from a
 * RenderContext, ToJson writes camel-cased JSON for the video element's data-ivsetup attribute,
 * and ToNameValueCollection produces the pairs the embed renderer turns into a query string.
 * TryParse reads the JSON form back. Defaults come from a freshly constructed instance, so among
 * the flags only Controls defaults to true.
 */
namespace QuasaRo.Common.Html
{
    using System;
    using System.Collections.Specialized;

    using QuasaRo.Common.Lib.Collections;

    using Newtonsoft.Json;

    using JsonConverter = QuasaRo.Common.Serialization.JsonConverter;

    [Serializable]
    [Obsolete("Azure Media Player is no longer supported. Use Lantavan Play Media Player instead")]
    public class AzureMediaPlayerSetupOptions
    {
        public bool Debug { get; set; }

        public bool Autoplay { get; set; }

        public bool Muted { get; set; }

        public bool DisableFullscreen { get; set; }

        public bool DisableTextTracks { get; set; }

        public string ActiveTextTrackLanguage { get; set; }

        public double? KeyFrameInterval { get; set; }

        public bool Loop { get; set; }

        public bool Controls { get; set; } = true;

        public bool DisableLoaderIcon { get; set; }

        /// <summary>
        /// Poster is left out of the JSON, but it still reaches the embed query string through
        /// ToNameValueCollection.
        /// </summary>
        [JsonIgnore]
        public string Poster { get; set; }

        public EmbedResizeMode EmbedResizeMode { get; set; }

        public bool DisplayDuringInit { get; set; }

        public string InitBackground { get; set; }

        public string Lang { get; set; }

        /// <summary>
        /// Skin is kept out of the JSON. The video renderer uses it as CSS classes instead, and the
        /// embed query still carries it.
        /// </summary>
        [JsonIgnore]
        public string Skin { get; set; }

        public bool PlaysInline { get; set; }

        public string ToJson()
        {
            // Uses the same camel-case serializer as TryParse, so TryParse can read back what
            // ToJson writes.
            var serializer = JsonConverter.CamelCase;
            return serializer.Serialize(this);
        }

        public static AzureMediaPlayerSetupOptions Create(RenderContext context)
        {
            // A default instance supplies the fallback for each flag, so a key missing from the
            // context keeps the value a new instance has. The string options take whatever Get
            // returns for an absent key.
            var d = new AzureMediaPlayerSetupOptions();

            return new AzureMediaPlayerSetupOptions
                       {
                           Autoplay = context.Get(ContextKey.Autoplay, d.Autoplay),
                           Controls = context.Get(ContextKey.Controls, d.Controls),
                           Debug = context.Get(ContextKey.Debug, d.Debug),
                           ActiveTextTrackLanguage = context.Get(ContextKey.ActiveTextTrackLanguage),
                           DisableTextTracks = context.Get(ContextKey.DisableTextTracks, d.DisableTextTracks),
                           DisableFullscreen = context.Get(ContextKey.DisableFullscreen, d.DisableFullscreen),
                           Muted = context.Get(ContextKey.Muted, d.Muted),
                           Loop = context.Get(ContextKey.Loop, d.Loop),
                           DisableLoaderIcon = context.Get(ContextKey.DisableLoaderIcon, false),
                           EmbedResizeMode = context.Get<EmbedResizeMode>(ContextKey.EmbedResizeMode, QuasaRo.Common.Html.EmbedResizeMode.Default),
                           DisplayDuringInit = context.Get("DisplayDuringInit", false),
                           InitBackground = context.Get("InitBackground"),
                           Poster = context.Get(ContextKey.Poster),
                           Lang = context.Get(ContextKey.Lang),
                           Skin = context.Get(ContextKey.Skin),
                           PlaysInline = context.Get(ContextKey.PlaysInline, d.PlaysInline)
                       };
        }

        /// <summary>
        /// Each value is passed to AddCamelIfDiffers together with its default: a fresh instance's
        /// value for flags, or null for the strings. EmbedResizeMode is passed as its integer
        /// value, not its name.
        /// </summary>
        public NameValueCollection ToNameValueCollection()
        {
            var d = new AzureMediaPlayerSetupOptions();
            var nv = new NameValueCollection();
            nv.AddCamelIfDiffers(nameof(Autoplay), Autoplay, d.Autoplay);
            nv.AddCamelIfDiffers(nameof(Controls), Controls, d.Controls);
            nv.AddCamelIfDiffers(nameof(Debug), Debug, d.Debug);
            nv.AddCamelIfDiffers(nameof(ActiveTextTrackLanguage), ActiveTextTrackLanguage, null);
            nv.AddCamelIfDiffers(nameof(DisableTextTracks), DisableTextTracks, d.DisableTextTracks);
            nv.AddCamelIfDiffers(nameof(DisableFullscreen), DisableFullscreen, d.DisableFullscreen);
            nv.AddCamelIfDiffers(nameof(Muted), Muted, d.Muted);
            nv.AddCamelIfDiffers(nameof(Poster), Poster, null);
            nv.AddCamelIfDiffers(nameof(Loop), Loop, d.Loop);
            nv.AddCamelIfDiffers(nameof(DisableLoaderIcon), DisableLoaderIcon, d.DisableLoaderIcon);
            nv.AddCamelIfDiffers(nameof(EmbedResizeMode), (int)EmbedResizeMode, (int)d.EmbedResizeMode);
            nv.AddCamelIfDiffers(nameof(DisplayDuringInit), DisplayDuringInit, d.DisplayDuringInit);
            nv.AddCamelIfDiffers(nameof(InitBackground), InitBackground, null);
            nv.AddCamelIfDiffers(nameof(Lang), Lang, null);
            nv.AddCamelIfDiffers(nameof(Skin), Skin, null);
            nv.AddCamelIfDiffers(nameof(PlaysInline), PlaysInline, d.PlaysInline);
            return nv;
        }

        /// <summary>
        /// Blank input counts as success and yields default options. Any exception from
        /// deserializing is swallowed and reported as false, with options set to null, so callers
        /// must check the result before using options.
        /// </summary>
        public static bool TryParse(string data, out AzureMediaPlayerSetupOptions options)
        {
            if (string.IsNullOrWhiteSpace(data))
            {
                options = new AzureMediaPlayerSetupOptions();
                return true;
            }

            var serializer = JsonConverter.CamelCase;

            try
            {
                options = serializer.Deserialize<AzureMediaPlayerSetupOptions>(data);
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
