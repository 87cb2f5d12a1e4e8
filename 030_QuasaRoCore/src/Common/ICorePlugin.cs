/*
 * Base plugin contract, initialised with a service factory.
 */
using QuasaRo.Common.Services;

namespace QuasaRo.Core.Common
{
    public interface ICorePlugin
    {
        void Init(IServiceFactory serviceFactory);
    }
}
