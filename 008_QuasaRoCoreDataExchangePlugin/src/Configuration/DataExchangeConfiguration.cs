/*
 * Plain data shapes for a list of instance entries, each with a URL, an identity and an activation
 * flag.
 */
using System.Collections.Generic;

namespace QuasaRo.Core.DataExchangePlugin.Configuration
{
    public class DataExchangeConfiguration
    {
        public string InstanceUrl { get; set; }

        public string InstanceIdentity { get; set; }

        public bool Activated { get; set; }
    }

    public class DataExchangeConfigurationList
    {
        public List<DataExchangeConfiguration> Instances { get; set; }
    }
}
