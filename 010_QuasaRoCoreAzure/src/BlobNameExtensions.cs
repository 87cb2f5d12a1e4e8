using System.IO;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.Azure
{
    /// <summary>
    /// The blob of stored media content is named in its MediaStorageValue.
    /// </summary>
    public static class BlobNameExtensions
    {
        public static string GetBlobName(this DbMediaContentReference reference)
        {
            if (string.IsNullOrEmpty(reference.MediaStorageValue))
            {
                throw new QuasaRoCoreException($"Media content reference {reference.MediaContentReferenceId} has no blob name");
            }
            return reference.MediaStorageValue;
        }

        /// <summary>
        /// Content without a blob name gets the reference id with the extension of its name
        /// (lower case), e.g. "3f2a…c1.jpg"; content with one keeps it.
        /// </summary>
        public static string AssignBlobName(this BinaryHttpMediaContent content)
        {
            if (string.IsNullOrEmpty(content.MediaStorageValue))
            {
                content.MediaStorageValue = content.MediaContentReferenceId + Path.GetExtension(content.Name ?? string.Empty).ToLowerInvariant();
            }
            return content.MediaStorageValue;
        }
    }
}
