// Stand-in for the media-services management SDK's data model (Microsoft.Azure.Management.Media.Models): only the
// types and members QuasaRo.Core.AzureMediaServices uses.
using System;
using System.Collections.Generic;
using Microsoft.Rest;

namespace Microsoft.Azure.Management.Media.Models
{
    public class Asset
    {
        public string Name { get; set; }
        public string Container { get; set; }
        public string StorageAccountName { get; set; }
        public DateTime Created { get; set; }
        public DateTime LastModified { get; set; }
    }

    public enum JobState
    {
        Canceled,
        Canceling,
        Error,
        Finished,
        Processing,
        Queued,
        Scheduled
    }

    public abstract class JobInput
    {
        public string Label { get; set; }
    }

    public class JobInputs : JobInput
    {
        public JobInputs(IList<JobInput> inputs = null)
        {
            Inputs = inputs;
        }

        public IList<JobInput> Inputs { get; set; }
    }

    public class JobInputAsset : JobInput
    {
        public JobInputAsset(string assetName, IList<string> files = null, string label = null)
        {
            AssetName = assetName;
            Files = files;
            Label = label;
        }

        public string AssetName { get; set; }
        public IList<string> Files { get; set; }
    }

    public class JobInputHttp : JobInput
    {
        public JobInputHttp(IList<string> files = null, string label = null, string baseUri = null)
        {
            Files = files;
            Label = label;
            BaseUri = baseUri;
        }

        public IList<string> Files { get; set; }
        public string BaseUri { get; set; }
    }

    public abstract class JobOutput
    {
        public JobError Error { get; set; }
        public JobState State { get; set; } = JobState.Queued;
        /// <summary>Percent done, 0 to 100.</summary>
        public int Progress { get; set; }
        public string Label { get; set; }
    }

    public class JobOutputAsset : JobOutput
    {
        public JobOutputAsset(string assetName, string label = null)
        {
            AssetName = assetName;
            Label = label;
        }

        public string AssetName { get; set; }
    }

    public class JobErrorDetail
    {
        public string Code { get; set; }
        public string Message { get; set; }
    }

    public class JobError
    {
        public string Code { get; set; }
        public string Message { get; set; }
        public string Category { get; set; }
        public string Retry { get; set; }
        public IList<JobErrorDetail> Details { get; set; } = new List<JobErrorDetail>();
    }

    public class Job
    {
        public string Name { get; set; }
        public JobInput Input { get; set; }
        public IList<JobOutput> Outputs { get; set; }
        public JobState State { get; set; } = JobState.Queued;
        public DateTime Created { get; set; }
        public DateTime LastModified { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
    }

    public abstract class Preset
    {
    }

    public abstract class Codec
    {
        public string Label { get; set; }
    }

    public class H264Layer
    {
        public int Bitrate { get; set; }
        public string Width { get; set; }
        public string Height { get; set; }
        public string Label { get; set; }
    }

    public class H264Video : Codec
    {
        public IList<H264Layer> Layers { get; set; } = new List<H264Layer>();
        public TimeSpan? KeyFrameInterval { get; set; }
        public bool? SceneChangeDetection { get; set; }
    }

    public class AacAudio : Codec
    {
        public int? Channels { get; set; }
        public int? SamplingRate { get; set; }
        public int? Bitrate { get; set; }
    }

    public class JpgImage : Codec
    {
        public JpgImage(string start)
        {
            Start = start;
        }

        public string Start { get; set; }
        public string Step { get; set; }
        public string Range { get; set; }
    }

    public abstract class Format
    {
        protected Format(string filenamePattern)
        {
            FilenamePattern = filenamePattern;
        }

        public string FilenamePattern { get; set; }
    }

    public class Mp4Format : Format
    {
        public Mp4Format(string filenamePattern) : base(filenamePattern)
        {
        }
    }

    public class JpgFormat : Format
    {
        public JpgFormat(string filenamePattern) : base(filenamePattern)
        {
        }
    }

    public class StandardEncoderPreset : Preset
    {
        public StandardEncoderPreset(IList<Codec> codecs, IList<Format> formats)
        {
            Codecs = codecs;
            Formats = formats;
        }

        public IList<Codec> Codecs { get; set; }
        public IList<Format> Formats { get; set; }
    }

    public class AudioAnalyzerPreset : Preset
    {
        public AudioAnalyzerPreset(string audioLanguage = null)
        {
            AudioLanguage = audioLanguage;
        }

        public string AudioLanguage { get; set; }
    }

    public class TransformOutput
    {
        public TransformOutput(Preset preset)
        {
            Preset = preset;
        }

        public Preset Preset { get; set; }
    }

    public class Transform
    {
        public string Name { get; set; }
        public IList<TransformOutput> Outputs { get; set; }
        public DateTime Created { get; set; }
        public DateTime LastModified { get; set; }
    }

    public static class PredefinedStreamingPolicy
    {
        public const string ClearStreamingOnly = "Predefined_ClearStreamingOnly";
        public const string DownloadAndClearStreaming = "Predefined_DownloadAndClearStreaming";
    }

    public class StreamingLocator
    {
        public StreamingLocator(string assetName = null, string streamingPolicyName = null)
        {
            AssetName = assetName;
            StreamingPolicyName = streamingPolicyName;
        }

        public string Name { get; set; }
        public string AssetName { get; set; }
        public string StreamingPolicyName { get; set; }
        public Guid? StreamingLocatorId { get; set; }
        public IList<string> Filters { get; set; }
    }

    public enum StreamingPolicyStreamingProtocol
    {
        Hls,
        Dash,
        SmoothStreaming,
        Download
    }

    public class StreamingPath
    {
        public StreamingPolicyStreamingProtocol StreamingProtocol { get; set; }
        public IList<string> Paths { get; set; }
    }

    public class ListPathsResponse
    {
        public IList<StreamingPath> StreamingPaths { get; set; }
        public IList<string> DownloadPaths { get; set; }
    }

    public class StreamingEndpoint
    {
        public string Name { get; set; }
        public string HostName { get; set; }
    }

    public class PresentationTimeRange
    {
        public long? StartTimestamp { get; set; }
        public long? EndTimestamp { get; set; }
        public long? Timescale { get; set; }
    }

    public class AssetFilter
    {
        public string Name { get; set; }
        public PresentationTimeRange PresentationTimeRange { get; set; }
    }

    public class MediaService
    {
        public string Name { get; set; }
        public string Location { get; set; }
    }

    public class ErrorResponseException : RestException
    {
        public ErrorResponseException(System.Net.HttpStatusCode statusCode, string message)
            : base(message)
        {
            Response = new HttpResponseMessageWrapper(statusCode, message);
        }

        public HttpResponseMessageWrapper Response { get; set; }
    }
}
