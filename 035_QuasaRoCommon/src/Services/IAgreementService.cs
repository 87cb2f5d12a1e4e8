using System;
using System.Collections.Generic;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;

namespace QuasaRo.Common.Services
{
    /// <summary>
    /// Defines what can be done and what's available for dealing with Agreements
    /// </summary>
    public interface IAgreementService : IService
    {
        /// <summary>
        /// Returns list entries, not full agreements. Use GetById for the details.
        /// </summary>
        IList<AgreementListData> Find(AgreementQuery agreementQuery);

        Agreement GetById(int id);

        void Delete(int id);

        /// <summary>
        /// Save a agreement
        /// </summary>
        /// <param name="agreement">agreement to be saved</param>
        /// <returns>The saved agreement</returns>
        Agreement Save(Agreement agreement);

        /// <summary>
        /// Sets the agreements of a media item
        /// </summary>
        /// <param name="mediaItemId">The <see cref="MediaItem.Id"/> of the item</param>
        /// <param name="agreementIds">Ids of the agreement items</param>
        void SetMediaItemAgreements(int mediaItemId, IList<int> agreementIds);

        /// <summary>
        /// The file is removed within the given agreement.
        /// </summary>
        void DeleteAgreementFile(Guid agreementFileId, int agreementId);

        AgreementFile GetAgreementFile(Guid agreementFileId);
    }
}
