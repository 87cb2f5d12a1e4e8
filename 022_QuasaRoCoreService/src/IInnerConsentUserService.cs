/*
 * Adds to IConsentUserService the sending of a login link by email, finding a ConsentUser by auth
 * token, and recording a user's login by id.
 */
using System.Threading.Tasks;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.Services;

namespace QuasaRo.Core.Service
{
    public interface IInnerConsentUserService : IConsentUserService
    {
        Task<bool> SendLoginLinkAsync(string email, string authUrl);

        Task<ConsentUser> GetByAuthTokenAsync(string authToken);

        Task UserLoggedInAsync(int userId);
    }
}
