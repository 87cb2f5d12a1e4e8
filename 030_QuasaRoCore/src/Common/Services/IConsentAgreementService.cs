/*
 * Consent agreement operations: create, read, update, delete and list agreements, and handle files
 * attached to an agreement through several separate calls.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Data;

namespace QuasaRo.Core.Common.Services
{
    /// <summary>
    /// The consent agreement service.
    /// </summary>
    public interface IConsentAgreementService : IService
    {
        Task<ConsentAgreement> GetAsync(int id);
        Task<ConsentAgreement> CreateAsync(ConsentAgreement consentAgreement);
        Task DeleteAsync(int id);
        Task<IList<ConsentAgreement>> ListAsync();
        /// <summary>
        /// The returned int is the fileId that the append, complete, read and delete file methods
        /// take along with the agreement id.
        /// </summary>
        Task<int> CreateConsentAgreementFileAsync(int id,string fileName);
        /// <summary>
        /// The data arrives as a byte array, and each call is addressed by agreement id and file
        /// id.
        /// </summary>
        Task AppendToConsentAgreementFileAsync(int id, int fileId, byte[] data);
        Task CompleteConsentAgreementFileAsync(int id, int fileId);
        Task<ConsentAgreementFileData> GetConsentAgreementFileDataAsync(int id, int fileId);
        Task<ConsentAgreement> UpdateAsync(ConsentAgreement consentAgreement);
        Task DeleteConsentAgreementFileAsync(int id, int fileId);
    }
}
