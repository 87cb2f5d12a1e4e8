/*
 * Local settings Init uses to reach the admin service for remote configuration.
 */
namespace QuasaRo.Core.InRiverPlugin
{
    public class InRiverPluginConfiguration
    {
        public string InstanceUrl { get; set; }

        public string InstanceIdentity { get; set; }
    }
}
