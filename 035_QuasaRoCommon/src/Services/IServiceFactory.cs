/*
 * Resolves a service by type; T is constrained to IService implementations.
 */
namespace QuasaRo.Common.Services
{
    public interface IServiceFactory
    {
        T GetService<T>() where T : IService;
    }
}
