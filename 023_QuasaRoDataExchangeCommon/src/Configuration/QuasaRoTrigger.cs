using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using QuasaRo.DataExchange.Common.Validation;

namespace QuasaRo.DataExchange.Common.Configuration
{
    /// <summary>
    /// Quasaro change trigger
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://www.valnomex.se/dataexchange/v1/")]
    public class QuasaRoTrigger
    {
        /// <summary>
        /// Gets or sets the validations.
        /// </summary>
        /// <value>
        /// The validations.
        /// </value>
        [JsonProperty(PropertyName = "validations")]
        [DataMember]
        public List<Validator> Validations { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="QuasaRoTrigger"/> class.
        /// </summary>
        public QuasaRoTrigger()
        {
            
        }
    }

    /// <summary>
    /// Validation entity class
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://www.valnomex.se/dataexchange/v1/")]
    public class Validator
    {
        /// <summary>
        /// Gets or sets the typestr.
        /// </summary>
        /// <value>
        /// The typestr.
        /// </value>
        [JsonProperty(PropertyName = "typeString")]
        [DataMember]
        public string Typestr { get; set; }

        /// <summary>
        /// Gets or sets the parameter.
        /// </summary>
        /// <value>
        /// The parameter.
        /// </value>
        [JsonProperty(PropertyName = "parameter")]
        [DataMember]
        public List<long> Parameter { get; set; }
        /// <summary>
        /// Creates an instance of the validator type named by <see cref="Typestr"/>.
        /// </summary>
        /// <returns>The validator instance.</returns>
        public ICacheEventValidator CreateInstance()
        {
            // Typestr must be resolvable by Type.GetType, normally an assembly-qualified name; an
            // unknown or null name throws instead of returning null.
            var validatorType = Type.GetType(Typestr, throwOnError: true);
            // Checked before construction so a wrong type fails with a clear message and not an
            // invalid cast later.
            if (!typeof(ICacheEventValidator).IsAssignableFrom(validatorType))
            {
                throw new InvalidCastException(string.Format("Type '{0}' does not implement {1}.", Typestr, typeof(ICacheEventValidator).FullName));
            }
            // Requires a public parameterless constructor on the validator type. Parameter is not
            // passed here and is supplied later to Validate.
            return (ICacheEventValidator) Activator.CreateInstance(validatorType);

        }
        /// <summary>
        /// Parameter starts empty, so a validator entry without "parameter" still has a non-null
        /// list.
        /// </summary>
        public Validator()
        {
            Parameter = new List<long>();
        }
    }
}
