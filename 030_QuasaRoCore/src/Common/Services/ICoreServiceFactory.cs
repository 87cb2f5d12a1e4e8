using System;
using QuasaRo.Common.Services;

namespace QuasaRo.Core.Common.Services
{
    /// <summary>
    /// Service factory of the core: resolves services by type argument or by Type.
    /// </summary>
    public interface ICoreServiceFactory : IServiceFactory
    {
        object GetService(Type type);
    }
}
