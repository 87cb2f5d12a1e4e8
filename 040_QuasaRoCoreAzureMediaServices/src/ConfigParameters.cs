/*
 * Parameter objects for media jobs: the audio analysis language, the thumbnail start position and
 * the transform encoding settings. Each inherits CreateName, which returns a fresh GUID string on
 * every call.
 */
using QuasaRo.Core.Lantavan.Play;
using System.Drawing;

namespace QuasaRo.Core.AzureMediaServices
{
    using QuasaRo.Core.Common.Exceptions;
    using System;
    using System.Xml;

    public abstract class ConfigParametersBase
    {
        public string CreateName()
        {
            return Guid.NewGuid().ToString();
        }
    }

    public class AudioAnalyzerConfigParameters : ConfigParametersBase
    {
        public AudioAnalyzerConfigParameters(string audioLanguage = null)
        {
            this.AudioLanguage = audioLanguage;
        }

        public string AudioLanguage { get; set; }
    }

    public class ThumbnailConfigParameters : ConfigParametersBase
    {
        /// <summary>
        /// Shared instance that starts at "{Best}". Start has a public setter, so assigning it on
        /// Best changes the value for every user of Best.
        /// </summary>
        public static readonly ThumbnailConfigParameters Best = new ThumbnailConfigParameters();

        /// <summary>
        /// XmlConvert.ToString writes the TimeSpan as an ISO 8601 duration; for example, 90 seconds
        /// becomes "PT1M30S".
        /// </summary>
        public ThumbnailConfigParameters(TimeSpan start) : this(XmlConvert.ToString(start))
        {
        }

        /// <summary>
        /// A frame number is stored as its plain decimal string; for example, 120 becomes "120".
        /// </summary>
        public ThumbnailConfigParameters(int frame) : this(frame.ToString())
        {
        }

        public ThumbnailConfigParameters() : this("{Best}")
        {
        }

        public ThumbnailConfigParameters(string start)
        {
            this.Start = start;
        }

        public string Start { get; set; }
    }

    public class TransformConfigParameters : ConfigParametersBase
    {
        /// <summary>
        /// Constant shared by all instances, not per-object state.
        /// </summary>
        public const int Version = 1;

        public TransformConfigParameters(Size originalVideoSize, int videoBitrate, int audioChannels, int audioSamplingRate, int audioBitrate, VideoServiceTier tier)
        {
            this.OriginalVideoSize = originalVideoSize;
            this.VideoBitrate = videoBitrate;
            this.AudioChannels = audioChannels;
            this.AudioSamplingRate = audioSamplingRate;
            this.AudioBitrate = audioBitrate;
            this.Tier = tier;
        }

        public Size OriginalVideoSize { get; set; }

        public int VideoBitrate { get; set; }

        public int AudioChannels { get; set; }

        public int AudioSamplingRate { get; set; }

        public int AudioBitrate { get; set; }

        public VideoServiceTier Tier { get; set; }

        public bool SceneChangeDetection { get; set; }

        /// <summary>
        /// Defaults to two seconds unless the caller sets it after construction; the constructor
        /// does not take it.
        /// </summary>
        public TimeSpan KeyFrameInterval { get; set; } = TimeSpan.FromSeconds(2);
    }
}
