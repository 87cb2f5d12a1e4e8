/*
 * Typed lookup of resource values by class key and resource key, from either global or local
 * resources.
 */
namespace QuasaRo.UI.Mvc.Resources
{
    public interface IResourceProvider
    {
        T GetGlobalResourceValue< T >(string classKey, string resourceKey);
        T GetLocalResourceValue< T >(string classKey, string resourceKey);
    }
}
