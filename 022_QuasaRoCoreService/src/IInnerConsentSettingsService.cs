using QuasaRo.Core.Common.Services;

namespace QuasaRo.Core.Service
{
    /// <summary>
    /// The consent settings service contract as the kernel reaches it.
    /// </summary>
    internal interface IInnerConsentSettingsService : IConsentSettingsService, IServiceBase
    {
    }
}
