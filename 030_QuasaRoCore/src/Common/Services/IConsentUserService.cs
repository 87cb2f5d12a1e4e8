using System.Collections.Generic;
using System.Threading.Tasks;
using QuasaRo.Common.Data;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using Microsoft.OData.UriParser;

namespace QuasaRo.Core.Common.Services
{
    /// <summary>
    /// The consent user service.
    /// </summary>
    public interface IConsentUserService : IService
    {
        /// <summary>
        /// Gets one consent user by id.
        /// </summary>
        Task<ConsentUser> GetAsync(int id);
        Task<ConsentUser> CreateAsync(ConsentUser consentUser);
        Task DeleteAsync(int id);
        Task<IList<ConsentUser>> ListAsync();
        /// <summary>
        /// Saves the changes to an existing consent user and returns the stored result.
        /// </summary>
        Task<ConsentUser> UpdateAsync(ConsentUser consentUser);
        /// <summary>
        /// Runs the OData query that the parser describes against the consent users.
        /// </summary>
        Task<ODataResponse<ConsentUser>> Query(ODataUriParser parser);
        /// <summary>
        /// Determines whether all consened agreements has been successfully deleted or still exist.
        /// </summary>
        /// <param name="consentUserId"></param>
        /// <returns></returns>
        Task<bool> IsDeleteCompleteAsync(int consentUserId);
        /// <summary>
        /// Checks whether an invitation email can be sent to the consent user; force allows a resend
        /// while an earlier invite is still valid.
        /// </summary>
        Task<SendResult> ValidateSendInviteEmail(DbConsentUser consentUser, bool force);
        /// <summary>
        /// Sends the invitation email to the consent user.
        /// </summary>
        Task<SendResponse> SendInviteEmail(DbConsentUser consentUser);
    }
}
