using System;
using System.Runtime.Serialization;

namespace QuasaRo.Common
{
    /// <summary>
    /// Thrown when the configuration is missing or invalid.
    /// </summary>
    [Serializable]
    public class QuasaRoConfigurationException : QuasaRoException
    {
        public QuasaRoConfigurationException(string message) : base(message)
        {
        }

        public QuasaRoConfigurationException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected QuasaRoConfigurationException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
