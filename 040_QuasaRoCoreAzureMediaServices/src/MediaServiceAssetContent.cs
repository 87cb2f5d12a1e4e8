/*
 * Represents a media content reference as binary HTTP content, built either from a content source
 * or from a storage value kept as JSON.
 */
using QuasaRo.Abstractions;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Conversion;
using QuasaRo.Core.DataAccess;
using Newtonsoft.Json;

namespace QuasaRo.Core.AzureMediaServices
{
    public class MediaServiceAssetContent : BinaryHttpMediaContent, IAzureMediaServiceContent
    {
        /// <summary>
        /// Only used in initial content creation
        /// </summary>
        public MediaServiceAssetContent(DbMediaContentReference reference, IMediaContentSource contentSource) : base(reference, contentSource)
        {
        }

        /// <summary>
        /// Gives the base no content source, so only the storage value describes the content.
        /// </summary>
        public MediaServiceAssetContent(DbMediaContentReference reference, MediaServiceStorageValue storageValue) : base(reference, null)
        {
            // A null storage value leaves MediaStorageValue null.
            MediaStorageValue = storageValue?.ToJson();
        }
    }
}
