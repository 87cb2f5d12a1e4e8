using QuasaRo.Core.Common.Services;

namespace QuasaRo.Core.Service
{
    /// <summary>
    /// The media share service contract, with the clean-up of deleted shares, as the kernel reaches it.
    /// </summary>
    internal interface IInnerMediaShareService : IMediaShareService, IServiceBase
    {
    }
}
