using System;
using System.Collections.Generic;
using Microsoft.Azure.Management.Media.Models;

namespace QuasaRo.Core.AzureMediaServices
{
    /// <summary>
    /// Builds the transform for each kind of job: video encoding (with a poster image), thumbnails
    /// at a given time, and audio analysis (speech to text).
    /// </summary>
    public static class TransformConfigUtil
    {
        public static TransformConfig GetTransformConfig(TransformConfigParameters parameters)
        {
            var video = new H264Video
            {
                KeyFrameInterval = parameters.KeyFrameInterval,
                SceneChangeDetection = parameters.SceneChangeDetection,
                Layers = new List<H264Layer>
                {
                    new H264Layer
                    {
                        Bitrate = parameters.VideoBitrate,
                        Width = parameters.OriginalVideoSize.Width.ToString(),
                        Height = parameters.OriginalVideoSize.Height.ToString()
                    }
                }
            };
            var audio = new AacAudio
            {
                Channels = parameters.AudioChannels,
                SamplingRate = parameters.AudioSamplingRate,
                Bitrate = parameters.AudioBitrate
            };
            var preset = new StandardEncoderPreset(
                new List<Codec> { video, audio, new JpgImage("{Best}") },
                new List<Format> { new Mp4Format("Video-{Basename}-{Bitrate}{Extension}"), new JpgFormat("ThumbnailPoster{Extension}") });

            return new TransformConfig
            {
                Name = parameters.CreateName(),
                Outputs = new List<TransformOutput> { new TransformOutput(preset) }
            };
        }

        public static TransformConfig GetTransformConfig(ThumbnailConfigParameters parameters)
        {
            var preset = new StandardEncoderPreset(
                new List<Codec> { new JpgImage(parameters.Start) },
                new List<Format> { new JpgFormat("Thumbnail-{Basename}-{Index}{Extension}") });

            return new TransformConfig
            {
                Name = parameters.CreateName(),
                Outputs = new List<TransformOutput> { new TransformOutput(preset) }
            };
        }

        public static TransformConfig GetTransformConfig(AudioAnalyzerConfigParameters parameters)
        {
            return new TransformConfig
            {
                Name = parameters.CreateName(),
                Outputs = new List<TransformOutput> { new TransformOutput(new AudioAnalyzerPreset(parameters.AudioLanguage)) }
            };
        }
    }
}
