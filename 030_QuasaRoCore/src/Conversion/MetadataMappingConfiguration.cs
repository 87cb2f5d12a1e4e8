using System;
using System.Configuration;
using System.Linq;
using QuasaRo.Common.Data;
using QuasaRo.Core.Configuration;

namespace QuasaRo.Core.Conversion
{
    /// <summary>
    /// Decides which source metadata types may be mapped onto a target type.
    /// </summary>
    public class MetadataMappingConfiguration
    {
        /// <summary>
        /// Each key is a target type, and its value is a comma-separated list of the source types
        /// allowed to map onto it.
        /// </summary>
        public static NameValueConfigurationCollection DefaultMappings = new NameValueConfigurationCollection
        {
               new NameValueConfigurationElement("string", "string, longstring, datetime, integer, decimal, boolean"),
               new NameValueConfigurationElement("longstring", "longstring, string, datetime, integer, decimal, boolean"),
               new NameValueConfigurationElement("datetime", "datetime, string, longstring"),
               new NameValueConfigurationElement("integer", "integer, decimal, boolean, string, longstring"),
               new NameValueConfigurationElement("boolean", "boolean, integer, decimal, string, longstring"),
               new NameValueConfigurationElement("decimal", "decimal, integer, string, longstring")
        };

        protected MetadataMappingConfiguration()
        {
        }

        public static bool IsValidMapping(MetadataTypes source, MetadataTypes target)
        {
            // Targets and sources are matched as lower-case enum names, and a key match must be
            // exact. A target without a key rejects every source.
            NameValueConfigurationCollection mappingCollection = CoreConfigurationSection.Instance.Metadata.AllowedMappings;

            string targetType = target.ToString().ToLower();
            if (!mappingCollection.AllKeys.Any(k => k.Equals(targetType)))
            {
                return false;
            }

            var allowedList = (mappingCollection[targetType].Value)?.Split(new [] { ',' }).Select<string, string>(s => s.Trim()).ToList();
            if (allowedList == null)
            {
                return false;
            }

            return allowedList.Contains(source.ToString().ToLower());
        }
    }
}
