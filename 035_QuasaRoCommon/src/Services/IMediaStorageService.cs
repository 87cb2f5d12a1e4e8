using System.Collections.Generic;
using QuasaRo.Common.Data;

namespace QuasaRo.Common.Services
{
    /// <summary>
    /// Storage agreements and per-item storage details.
    /// </summary>
    public interface IMediaStorageService : IService
    {
        /// <summary>
        /// Fetches the current, active <see cref="StorageLicenseAgreement"/>
        /// </summary>
        /// <returns>The currently active agreements</returns>
        IList<StorageLicenseAgreement> GetActiveStorageLicenseAgreement();
        /// <summary>
        /// Returns storage details of one media item.
        /// </summary>
        StorageInfo GetStorageInfo(int mediaItemId);
    }
}
