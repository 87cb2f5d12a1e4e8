/*
 * An agreement with its name, archive and lock flags and its attached files, serialized with
 * camel-case names.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace QuasaRo.Core.Common.Data
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class ConsentAgreement
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public bool Archived { get; set; }

        public bool Locked { get; set; }

        /// <summary>
        /// Nullable list; nothing here forces it to be set.
        /// </summary>
        public IList<ConsentAgreementFile> Files { get; set; }
    }
}
