using System.Collections.Generic;
using System.Threading.Tasks;
using QuasaRo.Common.Data;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Data;

namespace QuasaRo.Core.Common.Services
{
    /// <summary>
    /// The consent user agreement service.
    /// </summary>
    public interface IConsentUserAgreementService : IService
    {
        /// <summary>
        /// Get a list of <see cref="ConsentUserAgreement">ConsentUserAgreements</see> for a specific <see cref="ConsentUser">consent user</see>
        /// </summary>
        /// <param name="consentUserId"></param>
        /// <returns>
        /// A list of <see cref="ConsentUserAgreement">ConsentUserAgreements</see>
        /// </returns>
        Task<List<ConsentUserAgreement>> GetByUserAsync(int consentUserId);

        /// <summary>
        /// Update the agreement status of the consent agreement for the consent user. That is set if consent user has agreed or disagreed to a specific  <see cref="ConsentAgreement">agreement</see>.
        /// </summary>
        /// <param name="consentUserId"></param>
        /// <param name="consentAgreementId"></param>
        /// <param name="status"></param>
        Task SetAgreementStatusAsync(int consentUserId, int consentAgreementId,ConsentStatus status);

        /// <summary>
        /// Gets a list of user agreements for each consent agreement for the supplied <paramref>mediaItem</paramref> id.
        /// </summary>
        /// <param name="mediaItemId">The media item id.</param>
        /// <returns>
        /// A list of the recently updated <see cref="T:QuasaRo.Common.Data.ConsentUserAgreement">consent user agreements</see> for each consent agreement.
        /// </returns>
        Task<List<ConsentUserAgreementData>> GetByMediaItemAsync(int mediaItemId);

        /// <summary>
        /// Gets a list of user agreements for each consent agreement for the supplied consent user id.
        /// </summary>
        /// <param name="consentUserId">The consent user id.</param>
        /// <returns>
        /// A list of the recently updated <see cref="T:QuasaRo.Common.Data.ConsentUserAgreement">consent user agreements</see> for each consent agreement.
        /// </returns>
        Task<List<ConsentUserAgreementData>> GetByConsentUserAsync(int consentUserId);
        /// <summary>
        /// Sets <see cref="ConsentAgreementState"/> on all supplied <see cref="ConsentAgreement"/>s for a <see cref="ConsentUser"/>
        /// If no <see cref="ConsentUserAgreement"/> exists for the <see cref="ConsentUser"/> on the <see cref="ConsentAgreement"/> a new one will be created.
        /// </summary>
        /// <param name="mediaItemId"></param>
        /// <param name="consentUserId"></param>
        /// <param name="consentAgreementStates"></param>
        Task SetConsentAgreementStateAsync(int mediaItemId, int consentUserId, ConsentAgreementState[] consentAgreementStates);
        /// <summary>
        /// Unlike SetConsentAgreementStateAsync, this adds the supplied states. It does not set the
        /// full set of states for the user on the media item.
        /// </summary>
        Task AddConsentAgreementStateAsync(int mediaItemId, int consentUserId, ConsentAgreementState[] consentAgreementStates);
        /// <summary>
        /// Get al existing consent agreement states for a consent user.
        /// </summary>
        /// <param name="mediaItemId"></param>
        /// <param name="consentUserId"></param>
        Task<IList<ConsentAgreementState>> GetConsentAgreementStates(int mediaItemId, int consentUserId);
        /// <summary>
        /// Looks up the agreement data by its key, the same key type used by
        /// IIndexableAsset.ConsentUserAgreements and the application cache.
        /// </summary>
        ConsentUserAgreementData Get(IConsentUserAgreementKey key);
        /// <summary>
        /// Sets <see cref="ConsentAgreementState"/> on supplied <see cref="ConsentAgreement"/> for a <see cref="ConsentUser"/>
        /// Ensures that there is only one row in databse per consentUser/consentAgreement with the latest state.
        /// </summary>
        /// <param name="consentUserId"></param>
        /// <param name="consentAgreementId"></param>
        /// <param name="consentAgreementState"></param>
        /// <returns></returns>
        Task SetConsentAgreementStateAsync(int consentUserId,int consentAgreementId, ConsentAgreementState consentAgreementState);
        /// <summary>
        /// Removes the stored state for one consent user and agreement pair.
        /// </summary>
        Task DeleteConsentAgreementStateAsync(int consentUserId,int consentAgreementId);
    }
}
