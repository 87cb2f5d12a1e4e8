/*
 * Security settings, read as strings by key or as typed objects.
 */
namespace QuasaRo.Web.Security
{
    public interface ISecurityManagerConfiguration
    {
        string this[string key] { get; set; }
        T GetConfiguration<T>();
    }
}
