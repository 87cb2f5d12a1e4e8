using QuasaRo.Core.Common.Services;

namespace QuasaRo.Core.Service
{
    /// <summary>
    /// The consent agreement service contract as the kernel reaches it.
    /// </summary>
    internal interface IInnerConsentAgreementService : IConsentAgreementService, IServiceBase
    {
    }
}
