/*
 * Client side of the media storage service. It sends two read operations through the inherited
 * Post, one with no meaningful payload and one keyed by media item id.
 */
using QuasaRo.Client.Authentication;
using QuasaRo.Client.Configuration;
using QuasaRo.Common;
using QuasaRo.Common.Data;
using QuasaRo.Common.Services;
using System.Collections.Generic;

namespace QuasaRo.Client.Rest
{
    internal class MediaStorageServiceClientProxy : ServiceClientProxyBase, IMediaStorageService
    {
        public MediaStorageServiceClientProxy(QuasaRoClientOptions options, IAuthTokenUtil authUtil) : base(options, authUtil)
        {
        }

        public IList<StorageLicenseAgreement> GetActiveStorageLicenseAgreement()
        {
            // Passes an explicit null payload instead of using the payload-less Post overload seen
            // in other proxies.
            return Post<IList<StorageLicenseAgreement>>("GetActiveStorageLicenseAgreement", null);
        }

        public StorageInfo GetStorageInfo(int mediaItemId)
        {
            return Post<StorageInfo>("GetStorageInfo", mediaItemId);
        }
    }
}
