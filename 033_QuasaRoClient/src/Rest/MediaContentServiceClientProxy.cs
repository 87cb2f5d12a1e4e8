/*
 * Client side of the media content service. Most operations call the inherited Post with an
 * operation name and an anonymous payload object. The auxiliary-content operations instead build
 * route paths from the version id and key, then call Post, Get or CallDelete.
 * StoreAuxiliaryContent checks its input and merges the content type into the query properties
 * before sending the raw data.
 */
using QuasaRo.Client.Authentication;
using QuasaRo.Client.Configuration;
using QuasaRo.Common;
using QuasaRo.Common.Data;
using QuasaRo.Common.Extensions;
using QuasaRo.Common.Lib.Collections;
using QuasaRo.Common.Services;
using System;
using System.Collections.Generic;

namespace QuasaRo.Client.Rest
{
    internal class MediaContentServiceClientProxy : ServiceClientProxyBase, IMediaContentService
    {
        /// <summary>
        /// Query key under which StoreAuxiliaryContent sends AuxiliaryContent.ContentType; it
        /// overrides any entry with the same key in content.Properties.
        /// </summary>
        private const string ContentTypePropertyName = "contentType";

        public MediaContentServiceClientProxy(QuasaRoClientOptions options, IAuthTokenUtil authUtil) : base(options, authUtil)
        {
        }

        public string CreateZipArchive(IEnumerable<int> mediaItemIds, int mediaFormatId)
        {
            // Anonymous-type member names are taken from the parameter names, so renaming a
            // parameter here also renames that field in the payload.
            return Post<string>("CreateZipArchive", new { mediaItemIds, mediaFormatId });
        }

        public MediaItem StoreContentInVault(string uploadFileId, string filename, string contentType, int vaultId)
        {
            return Post<MediaItem>("StoreContentInVault", new { uploadFileId, filename, contentType, vaultId });
        }

        public MediaVersion StoreContentAsNewVersion(string uploadFileId, string filename, string contentType, int mediaItemId)
        {
            return Post<MediaVersion>("StoreContentAsNewVersion", new { uploadFileId, filename, contentType, mediaItemId });
        }

        public string PublishMedia(string mediaContentReferenceId, string publishIdentifier)
        {
            return Post<string>("PublishMedia", new { mediaContentReferenceId, publishIdentifier });
        }

        public string PublishMedia(string mediaContentReferenceId, PublishInfo publishInfo)
        {
            // Shares its operation name with the overload above; the two payloads differ only in
            // their second member, publishIdentifier versus publishInfo.
            return Post<string>("PublishMedia", new {mediaContentReferenceId, publishInfo });
        }

        public void StoreAuxiliaryContent(int versionId, AuxiliaryContent content)
        {
            if (content == null)
            {
                throw new ArgumentNullException(nameof(content));
            }

            if (string.IsNullOrWhiteSpace(content.Key))
            {
                throw new ArgumentException("You must provide a valid content.Key");
            }

            // Copies Properties into a new dictionary so the caller's collection stays unchanged
            // when the content type is added below; a null Properties gives an empty query.
            var dict = content.Properties != null ? new Dictionary<string, string>(content.Properties) : new Dictionary<string, string>();
            if (!string.IsNullOrWhiteSpace(content.ContentType))
            {
                // Remove comes before Add because Dictionary.Add throws on an existing key.
                // Example: Properties {contentType: text/plain, lang: en} with ContentType
                // image/png ends as {lang: en, contentType: image/png}.
                if (dict.ContainsKey(ContentTypePropertyName))
                {
                    dict.Remove(ContentTypePropertyName);
                }

                dict.Add(ContentTypePropertyName, content.ContentType);
            }

            Post($"auxiliarycontent/{versionId}/{content.Key}?{dict.ToQuery()}", content.Data);
        }

        public IList<AuxiliaryContentInfo> ListAuxiliaryContent(int versionId, Uri uriBase)
        {
            var q = new Dictionary<string, string>();
            // When uriBase is null the dictionary stays empty, so the query part after the
            // question mark is whatever ToQuery gives for no entries.
            if (uriBase != null)
            {
                q.Add("uriBase", uriBase.ToString());
            }

            return Get<IList<AuxiliaryContentInfo>>($"auxiliarycontent/{versionId}?{q.ToQuery()}");
        }

        public void DeleteAuxiliaryContent(int versionId, string key)
        {
            CallDelete($"auxiliarycontent/{versionId}/{key}");
        }
    }
}
