/*
 * Describes a registered plugin: id, configuration text, type name and optional priority.
 */
namespace QuasaRo.Core.Common
{
    public interface ICorePluginInfo
    {
        int Id { get; }
        string Config { get; }
        string TypeName { get; }
        int? Priority { get; }
    }
}
