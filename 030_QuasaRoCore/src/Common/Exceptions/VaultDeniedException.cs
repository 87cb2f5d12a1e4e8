/*
 * Serializable exception for denied vault access, with the standard constructor set including
 * deserialization and formatted messages.
 */
using System;
using System.Runtime.Serialization;

namespace QuasaRo.Core.Common.Exceptions
{
    [Serializable]
    public class VaultDeniedException : QuasaRoCoreException
    {
        public VaultDeniedException()
        {
        }

        public VaultDeniedException(string message) : base(message)
        {
        }

        public VaultDeniedException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public VaultDeniedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        /// <summary>
        /// Format "Vault {0} denied" with 3 yields "Vault 3 denied" before chaining to the message
        /// constructor.
        /// </summary>
        public VaultDeniedException(string format, params object[] args)
            : this(string.Format(format, args))
        { }
    }
}
