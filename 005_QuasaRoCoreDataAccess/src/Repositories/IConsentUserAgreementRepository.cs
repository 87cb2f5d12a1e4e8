using System.Collections.Generic;
using System.Threading.Tasks;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Repositories
{
    /// <summary>
    /// Links consent users to consent agreements, per user and per media item. Several methods
    /// report success as bool and the list-returning ones return ids of affected records. Both
    /// GetByUserAsync and GetByConsentUserAsync take a consent user id. The Set method deletes the
    /// user's existing links for the media item before adding the given agreements, while the Add
    /// method only adds. UpdateValidToDateAsync takes a nullable date, so a link can be given no
    /// end date. RemoveMediaItemConsentUserAgreementsForConsentUserAgreementAsync works on one user
    /// and agreement pair and returns the ids it touched. UpdateStateAsync sets the consent status
    /// of one user and agreement pair.
    /// </summary>
    public interface IConsentUserAgreementRepository : IIvRepositoryBase
    {
        /// <summary>
        /// Create association between user and agreement.
        /// </summary>
        Task<bool> CreateAsync(DbConsentUserAgreement cua);

        /// <summary>
        /// Get associations list by user's id.
        /// </summary>
        Task<IList<DbConsentUserAgreement>> GetByUserAsync(int consentUserId);

        /// <summary>
        /// Update validToDate time of association between user and agreement.
        /// </summary>
        Task UpdateValidToDateAsync(int consentUserId, int consentAgreementId, System.DateTimeOffset? validToDate);

        /// <summary>
        /// Get all available associations.
        /// </summary>
        IList<DbConsentUserAgreement> GetAll();

        /// <summary>
        /// Get list of associations related to given media item.
        /// </summary>
        Task<IList<DbConsentUserAgreement>> GetByMediaItemAsync(int mediaItemId);

        /// <summary>
        /// Get associations list by user's id.
        /// </summary>
        Task<IList<DbConsentUserAgreement>> GetByConsentUserAsync(int consentUserId);

        /// <summary>
        /// Delete all consent user association to a media item for a consent user and add consent user associations for relevant consent agreements.
        /// </summary>
        /// <param name="mediaItemId">Media item id.</param>
        /// <param name="consentUserId">Consent user id.</param>
        /// <param name="consentAgreementIds">Consent agreement ids.</param>
        Task<bool> SetMediaItemConsentUserAgreementsForConsentUserAsync(int mediaItemId, int consentUserId, int[] consentAgreementIds);

        /// <summary>
        /// Add a media item to consent user agreement link to the database.
        /// </summary>
        /// <param name="mediaItemId">Media item id.</param>
        /// <param name="consentUserId">Consent user id.</param>
        /// <param name="consentAgreementIds">Array of consent agreement ids to which the media item will be linked to.</param>
        Task<bool> AddMediaItemConsentUserAgreementsForConsentUserAsync(int mediaItemId, int consentUserId, int[] consentAgreementIds);

        /// <summary>
        /// Get list of consent user agreements for consent user.
        /// </summary>
        /// <param name="consentUserId">Consent user id.</param>
        /// <returns>List of agreements.</returns>
        IList<DbConsentUserAgreement> GetByConsentUser(int consentUserId);

        /// <summary>
        /// Get list of consent user agreements joined to media items for consent user.
        /// </summary>
        /// <param name="consentUserId">Consent user id.</param>
        /// <returns>List of media item consent user agreements.</returns>
        IList<MediaItemConsentUserAgreements> GetMediaItemConsentUserAgreementsByConsentUser(int consentUserId);

        /// <summary>
        /// Delete all associations defined for the user.
        /// </summary>
        void DeleteAllByConsentUser(int consentUserId);

        /// <summary>
        /// Remove a media item consent user agreement for a consent user and consent agreement.
        /// </summary>
        /// <param name="consentUserId">Consent user id.</param>
        /// <param name="consentAgreementId">Consent agreement ids.</param>
        Task<IList<int>> RemoveMediaItemConsentUserAgreementsForConsentUserAgreementAsync(int consentUserId, int consentAgreementId);

        /// <summary>
        /// Update the state of consent user's agreement.
        /// </summary>
        Task UpdateStateAsync(int consentUserId, int consentAgreementId, ConsentStatus status);
    }
}
