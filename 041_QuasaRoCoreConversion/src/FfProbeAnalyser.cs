/*
 * Extracts technical metadata from video content by running an external probe through
 * VideoAnalyzer and turning the first video stream, the first audio stream and the container
 * duration into RawMetadata entries. ReadMetadata accepts only BinaryHttpMediaContent;
 * AnalyzeContent builds a VideoAnalyzer from the configured FfProbePath on each call and probes
 * the file path when the content is file-backed, or its stream otherwise. Each parse failure is
 * logged and skipped, so a result may hold only some of the entries. DownloadFfProbeIfNeeded lets
 * the probe executable be fetched to the configured path.
 */
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.Web;
using QuasaRo.Core.Common.Analysers;
using QuasaRo.Core.Common.Analysers.Data;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.FfProbe;
using QuasaRo.Core.FfProbe.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using Stream = QuasaRo.Core.FfProbe.Model.Stream;

namespace QuasaRo.Core.Conversion
{
    public class FfProbeAnalyser : IMediaAnalyser
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FfProbeAnalyser));

        public IList<RawMetadata> ReadMetadata(MediaContent content)
        {
            // Other content kinds return null rather than an empty list.
            if (!(content is BinaryHttpMediaContent binaryContent))
            {
                return null;
            }

            return AnalyzeContent(binaryContent);
        }

        private VideoAnalyzer GetVideoAnalyzer()
        {
            var ffProbePath = Configuration.ApplicationSettings.Instance.FfProbePath;
            // An empty setting yields null without logging, while a configured path whose file is
            // absent also logs a warning.
            if (string.IsNullOrEmpty(ffProbePath))
            {
                return null;
            }

            if (!System.IO.File.Exists(ffProbePath))
            {
                Log.Warn($"Configured FfProbePath is missing. File not found '{ffProbePath}'");
                return null;
            }

            return new VideoAnalyzer(ffProbePath, 20000);
        }


        private IList<RawMetadata> AnalyzeContent(BinaryHttpMediaContent binaryContent)
        {
            // Non-video content and a missing analyzer both return null; only a probe attempt
            // produces a list.
            if (!ContentTypeUtil.IsVideo(binaryContent.ContentType))
            {
                return null;
            }

            var analyzer = GetVideoAnalyzer();
            if (analyzer == null)
            {
                return null;
            }

            var rMetadataList = new List<RawMetadata>();
            var fileStreamContent = binaryContent.ContentSource as FileStreamMediaContentSource;
            try
            {
                // A file-backed source is probed by its path; any other source is probed through
                // GetStream.
                var response = fileStreamContent != null ? analyzer.GetVideoInfo(fileStreamContent.Path) : analyzer.GetVideoInfo(binaryContent.ContentSource.GetStream());
                if (!response.Successful)
                {
                    // Thrown so the outer catch logs it and the still-empty list is returned.
                    throw new ApplicationException("Failed to analyze: " + response.ErrorMessage);
                }

                var result = response.Result;

                if (result != null)
                {
                    // Only the first stream of each codec type is used, compared
                    // case-insensitively, so further audio or video tracks are ignored.
                    var video = result.Streams?.FirstOrDefault(s => string.Equals(s.CodecType, "video", StringComparison.InvariantCultureIgnoreCase));
                    var audio = result.Streams?.FirstOrDefault(s => string.Equals(s.CodecType, "audio", StringComparison.InvariantCultureIgnoreCase));

                    if (audio != null)
                    {
                        try
                        {
                            // int.Parse throws on null or non-numeric text; the catch logs it and
                            // skips just this entry, leaving the others.
                            var bitRate = int.Parse(audio.BitRate);
                            rMetadataList.Add(new RawMetadata() { DefinitionType = MetadataDefinitionTypes.System, Name = "AudioBitrate", Value = bitRate, Type = MetadataTypes.Integer });
                        }
                        catch (Exception ex)
                        {
                            Log.Warn($"Failed to parse Audio BitRate for content {binaryContent.MediaContentReferenceId}", ex);
                        }
                        // A missing channel count is recorded as 0 rather than skipped.
                        var channels = audio.Channels ?? 0;
                        rMetadataList.Add(new RawMetadata() { DefinitionType = MetadataDefinitionTypes.System, Name = "AudioChannels", Value = channels, Type = MetadataTypes.Integer });

                        try
                        {
                            var samplingRate = int.Parse(audio.SampleRate);
                            rMetadataList.Add(new RawMetadata() { DefinitionType = MetadataDefinitionTypes.System, Name = "AudioSamplingRate", Value = samplingRate, Type = MetadataTypes.Integer });
                        }
                        catch (Exception ex)
                        {
                            Log.Warn($"Failed to parse Audio SampleRate for content {binaryContent.MediaContentReferenceId}", ex);
                        }
                    }

                    if (video != null)
                    {
                        var isVerticalRotation = false;
                        if (video.Tags != null)
                        {
                            // A rotation of 90 or 270 swaps width and height below, so a 1920x1080
                            // stream with Rotate 90 is reported as 1080 wide and 1920 high.
                            isVerticalRotation = video.Tags.Rotate == 90 || video.Tags.Rotate == 270;
                        }

                        try
                        {
                            var bitRate = int.Parse(video.BitRate);
                            rMetadataList.Add(new RawMetadata() { DefinitionType = MetadataDefinitionTypes.System, Name = "VideoBitrate", Value = bitRate, Type = MetadataTypes.Integer });

                        }
                        catch (Exception ex)
                        {
                            Log.Warn($"Failed to parse Video BitRate for content {binaryContent.MediaContentReferenceId}", ex);
                        }

                        var imageWidth = isVerticalRotation ? video.Height : video.Width;
                        rMetadataList.Add(new RawMetadata() { DefinitionType = MetadataDefinitionTypes.System, Name = "ImageWidth", Value = imageWidth, Type = MetadataTypes.Integer });
                        var imageHeight = isVerticalRotation ? video.Width : video.Height;
                        rMetadataList.Add(new RawMetadata() { DefinitionType = MetadataDefinitionTypes.System, Name = "ImageHeight", Value = imageHeight, Type = MetadataTypes.Integer });

                    }

                    if (result.Format != null)
                    {
                        var duration = result.Format.Duration;
                        // Zero or negative durations are left out; others are rounded to two
                        // decimals away from zero, so 12.3456 becomes 12.35.
                        if (duration > 0)
                        {
                            rMetadataList.Add(new RawMetadata() { DefinitionType = MetadataDefinitionTypes.System, Name = "Duration", Value = Math.Round(duration, 2, MidpointRounding.AwayFromZero), Type = MetadataTypes.Decimal });
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // Any other failure keeps the entries already added, so the returned list may be
                // partial.
                Log.Warn("Could not read metadata", ex);
            }

            return rMetadataList;
        }

        public static void DownloadFfProbeIfNeeded()
        {
            var ffProbePath = Configuration.ApplicationSettings.Instance.FfProbePath;
            // Whitespace-only paths count as unconfigured here, while GetVideoAnalyzer only checks
            // for null or empty.
            if (string.IsNullOrWhiteSpace(ffProbePath))
            {
                Log.Warn("FfProbePath is not configured on this system");
                return;
            }

            FileDownloader.DownloadFfProbeIfNeeded(ffProbePath);
        }
    }
}
