using QuasaRo.Core.Common.Services;

namespace QuasaRo.Core.Service
{
    /// <summary>
    /// The OAuth service contract (pin codes, authorization and refresh tokens) as the kernel reaches it.
    /// </summary>
    internal interface IInnerOAuthService : IOAuthService, IServiceBase
    {
    }
}
