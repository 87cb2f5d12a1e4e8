/*
 * Settings tree bound from JSON, holding connection strings, entity and custom metadata mappings,
 * criteria, triggers and authentication. Each trigger holds validators that name a type by string.
 * The first read of Validator.Instance loads that type by reflection, creates it and caches it as
 * an ICacheEventValidator.
 */
using System;
using System.Collections.Generic;
using QuasaRo.InRiverPlugin.Common.Validation;
using Newtonsoft.Json;

namespace QuasaRo.InRiverPlugin.Common.Models
{
    public class QuasaRoSettings
    {
        [JsonProperty(PropertyName = "connectionStrings")]
        public QuasaRoConnectionStrings ConnectionStrings { get; set; }

        [JsonProperty(PropertyName = "entities")]
        public List<InRiverEntity> Entities { get; set; }

        [JsonProperty(PropertyName = "customMetadata")]
        public List<InRiverEntity> CustomMetadata { get; set; }

        [JsonProperty(PropertyName = "criterias")]
        public List<InRiverCriteria> Criterias { get; set; }

        [JsonProperty(PropertyName = "triggers")]
        public List<QuasaRoTrigger> Triggers { get; set; }

        [JsonProperty(PropertyName = "defaultLanguage")]
        public string DefaultLanguage { get; set; }

        [JsonProperty(PropertyName = "mediaItemIdQuery")]
        public string MediaItemIdQuery { get; set; }

        [JsonProperty(PropertyName = "publishIdentifier")]
        public string PublishIdentifier { get; set; }

        [JsonProperty(PropertyName = "quasaroAuthentication")]
        public QuasaroAuthentication IvAuthentication { get; set; }

        /// <summary>
        /// Collections and nested objects start empty so callers can iterate or add without null
        /// checks. JSON values replace them when present.
        /// </summary>
        public QuasaRoSettings()
        {
            ConnectionStrings = new QuasaRoConnectionStrings();
            Entities = new List<InRiverEntity>();
            CustomMetadata = new List<InRiverEntity>();
            Criterias = new List<InRiverCriteria>();
            Triggers = new List<QuasaRoTrigger>();
            IvAuthentication = new QuasaroAuthentication();
        }

    }

    public class QuasaRoTrigger
    {
        [JsonProperty(PropertyName = "validations")]
        public List<Validator> Validations { get; set; }
    }

    public class Validator
    {
        /// <summary>
        /// Cached by Instance and stays null until the first read.
        /// </summary>
        private ICacheEventValidator _instance;

        [JsonProperty(PropertyName = "typeString")]
        public string Typestr { get; set; }

        [JsonProperty(PropertyName = "parameter")]
        public List<long> Parameter { get; set; }

        [JsonIgnore]
        public ICacheEventValidator Instance
        {
            get
            {
                if (_instance == null)
                {
                    // Type.GetType needs an assembly-qualified name unless the type is in this
                    // assembly or the core library. With throwOnError an unknown name throws here
                    // instead of returning null. CreateInstance needs a public parameterless
                    // constructor, and the cast throws if the type does not implement
                    // ICacheEventValidator.
                    var type = System.Type.GetType(Typestr, throwOnError: true);
                    _instance = (ICacheEventValidator)Activator.CreateInstance(type);
                }

                return _instance;
            }
        }

        /// <summary>
        /// Parameter starts empty so a validator entry without a parameter key still has a list.
        /// </summary>
        public Validator()
        {
            Parameter = new List<long>();
        }
    }

    public class QuasaroAuthentication
    {
        [JsonProperty(PropertyName = "quasaroUiUrl")]
        public string QuasaroUiUrl { get; set; }

        [JsonProperty(PropertyName = "sdkUser")]
        public string SdkUser { get; set; }

        [JsonProperty(PropertyName = "sdkKey")]
        public string SdkKey { get; set; }
    }

}
