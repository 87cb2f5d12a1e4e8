namespace Lantavan.Plus.Play.Common.Data
{
    /// <summary>
    /// Asks the service to make an asset from a blob already in its storage account.
    /// </summary>
    public class PlayCreateAssetRequest
    {
        public string ContainerName { get; set; }
        public string BlobName { get; set; }
    }

    public class PlayCreateAssetResponse
    {
        public string AssetId { get; set; }
        public int? JobId { get; set; }
    }

    /// <summary>
    /// A WebVTT text track to keep with an asset under Key.
    /// </summary>
    public class PlayStoreTextTrackRequest
    {
        public string Key { get; set; }
        public byte[] FileContent { get; set; }
        public PlayTextTrackKind Kind { get; set; }
        public string Name { get; set; }
        public string Language { get; set; }
        public bool Disabled { get; set; }
    }

    public class AudioTranscriptionJobRequest
    {
        public string LanguageCode { get; set; }
    }

    public class AudioTranscriptionJobResponse
    {
        public string JobId { get; set; }
        public string Language { get; set; }
        public int Progress { get; set; }
    }

    /// <summary>
    /// A speech-to-text transcription of an asset; SubtitlePath is its key and address, Progress
    /// its percentage done.
    /// </summary>
    public class AudioTranscriptionInfo
    {
        public string SubtitlePath { get; set; }
        public string Language { get; set; }
        public int Progress { get; set; }
        public int OriginalAudioStreamIndex { get; set; }
    }
}
