/*
 * A contract that exposes an instance's remote configuration and a metadata definition, both
 * settable.
 */
using QuasaRo.Common.Data;
using QuasaRo.DataExchange.Common.Configuration;

namespace QuasaRo.Core.DataExchangePlugin
{
    public interface IDataExchangePluginInstance
    {
        DataExchangeRemoteConfiguration RemoteConfiguration { get; set; }
        MetadataDefinition CreatedAtClientMdd { get; set; }
    }
}
