/*
 * Maps asset, usage, text track and transcription operations to REST requests and hands each one
 * to the base-class helpers. Those helpers attach a bearer token, retry once after a 401 and turn
 * error responses into exceptions. The helper chosen decides the result on an empty body.
 * CallApiNullable returns null, CallApi and CallApiAsync with a type throw, and CallApiCore
 * returns the raw response for byte content. Ids and keys are concatenated into the path exactly
 * as passed.
 */
using RestSharp;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using Lantavan.Plus.Play.Common.Data;

namespace Lantavan.Plus.Play.Client
{
    public class LantavanPlayClient : LantavanPlayClientBase, ILantavanPlayClient
    {
        public LantavanPlayClient(IOptions<LantavanPlayClientOptions> clientOptions) : base(clientOptions) { }
        
        public Asset GetAsset(string id)
        {
            var restRequest = new RestRequest("api/assets/" + id, Method.Get);
            // The nullable helper is used here, so a successful response with no deserialized body
            // yields null instead of throwing.
            return CallApiNullable<Asset>(restRequest);
        }

        public void DeleteAsset(string id)
        {
            var restRequest = new RestRequest("api/assets/" + id, Method.Delete);
            CallApi(restRequest);
        }

        public async Task DeleteAssetAsync(string id, CancellationToken cancellationToken = default)
        {
            var restRequest = new RestRequest("api/assets/" + id, Method.Delete);
            await CallApiAsync(restRequest, cancellationToken);
        }

        /// <summary>
        /// The returned task faults with an exception if the response body deserializes to null.
        /// </summary>
        public Task<PlayCreateAssetResponse> CreateAssetFromBlobAsync(PlayCreateAssetRequest createRequest, CancellationToken cancellationToken = default)
        {
            var restRequest = new RestRequest("api/assets", Method.Post);
            restRequest.AddJsonBody(createRequest);

            return CallApiAsync<PlayCreateAssetResponse>(restRequest, cancellationToken);
        }

        public LantavanPlayUsage GetUsageStatistics()
        {
            var restRequest = new RestRequest("api/clientaccounts/usage", Method.Get);

            return CallApi<LantavanPlayUsage>(restRequest);
        }
        
        /// <summary>
        /// The request object is sent as the JSON body. Success is judged by status code only, and
        /// nothing from the response is returned.
        /// </summary>
        public void StoreTextTrack(string assetId, PlayStoreTextTrackRequest storeRequest)
        {
            var restRequest = new RestRequest("api/assets/" + assetId + "/tracks", Method.Post);
            restRequest.AddJsonBody(storeRequest);
            CallApi(restRequest);
        }

        public byte[] GetTextTrackContent(string assetId, string contentKey)
        {
            var restRequest = new RestRequest("api/assets/" + assetId + "/tracks/" + contentKey, Method.Get);

            // CallApiCore has already thrown for a non-success status. This check therefore only
            // applies to a successful response that carried no bytes.
            var response = CallApiCore(restRequest);

            if (response.RawBytes == null)
            {
                throw new FileNotFoundException("No text track for asset " + assetId + " with key " + contentKey + " was found");
            }

            // The raw bytes are returned without any decoding, so the caller interprets the track
            // format.
            return response.RawBytes;
        }

        public byte[] GetAudioTranscriptionContent(string assetId, string contentKey)
        {
            var restRequest = new RestRequest("api/assets/" + assetId + "/transcription/" + contentKey, Method.Get);

            // This uses the same flow as GetTextTrackContent, only with the transcription path.
            var response = CallApiCore(restRequest);

            if (response.RawBytes == null)
            {
                throw new FileNotFoundException("No audio transcription for asset " + assetId + " with key " + contentKey + " was found");
            }

            return response.RawBytes;
        }

        public bool DeleteTextTrack(string assetId, string contentKey)
        {
            var restRequest = new RestRequest("api/assets/" + assetId + "/tracks/" + contentKey, Method.Delete);
            // The result is the response body deserialized as a bool through CallApi.
            return CallApi<bool>(restRequest);
        }

        public AudioTranscriptionJobResponse EnsureAudioTranscriptionJob(string assetId, string languageCode)
        {
            var restRequest = new RestRequest("api/assets/" + assetId + "/transcription", Method.Post);
            // The language code is the only field set on the posted body.
            restRequest.AddJsonBody(new AudioTranscriptionJobRequest { LanguageCode = languageCode });

            return CallApi<AudioTranscriptionJobResponse>(restRequest);
        }
    }
}
