using Lantavan.Plus.Play.Common.Data;
using System.Threading;
using System.Threading.Tasks;

namespace Lantavan.Plus.Play.Client
{
    /// <summary>
    /// Contract for the hosted media asset service, covering assets, subtitle text tracks, speech
    /// transcription and monthly usage. Only CreateAssetFromBlobAsync and DeleteAssetAsync are
    /// asynchronous and take a cancellation token, which defaults to none. Every other member is
    /// synchronous and returns only when its call completes. Text track and transcription content
    /// are both addressed by an asset id plus a content key, and come back as raw bytes, so
    /// decoding them is left to the caller. DeleteTextTrack reports through its return value
    /// whether the asset and content existed, while DeleteAsset and DeleteAssetAsync return
    /// nothing.
    /// </summary>
    public interface ILantavanPlayClient
    {
        /// <summary>
        /// Get asset
        /// </summary>
        /// <param name="id">Asset id</param>
        /// <returns>Asset details</returns>
        Asset GetAsset(string id);

        /// <summary>
        /// Create a new asset with the data from a blob temp URI
        /// </summary>
        /// <param name="request">Request details</param>
        /// <param name="cancellationToken">Cancellation token (default: none)</param>
        /// <returns>Created asset id</returns>
        Task<PlayCreateAssetResponse> CreateAssetFromBlobAsync(
            PlayCreateAssetRequest request,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Get usage details for MTD
        /// </summary>
        /// <returns>Usage statistics</returns>
        LantavanPlayUsage GetUsageStatistics();

        /// <summary>
        /// Store text track from string contents
        /// </summary>
        /// <param name="assetId">Asset id</param>
        /// <param name="storeRequest">Store request</param>
        void StoreTextTrack(string assetId, PlayStoreTextTrackRequest storeRequest);

        /// <summary>
        /// Get the contents of the text track saved in the blob storage
        /// </summary>
        /// <param name="assetId">Asset id</param>
        /// <param name="contentKey">Content key</param>
        /// <returns>Contents of an asset with the given id and content key</returns>
        byte[] GetTextTrackContent(string assetId, string contentKey);

        /// <summary>
        /// Delete text track content
        /// </summary>
        /// <param name="assetId">Asset id</param>
        /// <param name="contentKey">Content key</param>
        /// <returns>Flag if asset and content existed</returns>
        bool DeleteTextTrack(string assetId, string contentKey);

        /// <summary>
        /// Delete an asset by id
        /// </summary>
        /// <param name="id">Asset id</param>
        void DeleteAsset(string id);

        /// <summary>
        /// Delete an asset asynchronously by id
        /// </summary>
        /// <param name="id">Asset id</param>
        /// <param name="cancellationToken">Cancellation token (default: none)</param>
        Task DeleteAssetAsync(string id, CancellationToken cancellationToken = default);

        /// <summary>
        /// Ensure transcription job
        /// </summary>
        /// <param name="assetId">Asset id</param>
        /// <param name="languageCode">Langauge code</param>
        /// <returns>Transcription job details</returns>
        AudioTranscriptionJobResponse EnsureAudioTranscriptionJob(string assetId, string languageCode);

        /// <summary>
        /// Get transcription content
        /// </summary>
        /// <param name="assetId">Asset id</param>
        /// <param name="contentKey">Content key</param>
        /// <returns>Raw content</returns>
        byte[] GetAudioTranscriptionContent(string assetId, string contentKey);
    }
}
