/*
 * Event kinds: three media kinds, with ConfigurationUpdated set apart at 1000.
 */
namespace QuasaRo.InRiverPlugin.Common.ServiceBus
{
    public enum QuasaroEventType
    {
        MediaCreated,
        MediaUpdated,
        MediaDeleted,
        ConfigurationUpdated = 1000
    }
}
