using QuasaRo.Core.Common.Services;

namespace QuasaRo.Core.Service
{
    /// <summary>
    /// The consent user agreement service contract as the kernel reaches it.
    /// </summary>
    internal interface IInnerConsentUserAgreementService : IConsentUserAgreementService, IServiceBase
    {
    }
}
