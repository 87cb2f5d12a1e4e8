using System;
using System.Collections.Generic;

namespace Lantavan.Plus.Play.Common.Data
{
    /// <summary>
    /// A video asset on the Play service: where its files lie in blob storage, its streaming
    /// manifest and thumbnail, its encoding job and its text tracks and transcriptions.
    /// </summary>
    public class Asset
    {
        public string Id { get; set; }
        public string ContainerName { get; set; }
        public string OriginalBlobName { get; set; }
        public string ThumbnailBlobName { get; set; }
        public string ThumbnailUrl { get; set; }
        public string ManifestUrl { get; set; }
        public string UploadContainerName { get; set; }
        public string UploadBlobName { get; set; }
        public DateTimeOffset LastModified { get; set; }
        public JobStatus JobStatus { get; set; }
        public int? JobProgress { get; set; }
        public List<TextTrack> TextTracks { get; set; }
        public List<AudioTranscriptionInfo> AudioTranscriptions { get; set; }
    }

    public class TextTrack
    {
        public string Key { get; set; }
        public string Uri { get; set; }
        public string Name { get; set; }
        public PlayTextTrackKind Kind { get; set; }
        public string Language { get; set; }
        public bool Disabled { get; set; }
    }

    public enum PlayTextTrackKind
    {
        Subtitles,
        Captions,
        Descriptions,
        Chapters,
        Metadata
    }
}
