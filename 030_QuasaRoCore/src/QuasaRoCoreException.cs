/*
 * Core-layer exception built on QuasaRoException; besides the usual constructors it has one that
 * formats its message.
 */
using System;
using System.Runtime.Serialization;
using QuasaRo.Common;

namespace QuasaRo.Core
{
    [Serializable]
    public class QuasaRoCoreException : QuasaRoException
    {
        public QuasaRoCoreException()
        {}

        public QuasaRoCoreException(string message) : base(message)
        {}

        public QuasaRoCoreException(string message, Exception innerException) : base(message, innerException)
        {}

        public QuasaRoCoreException(SerializationInfo info, StreamingContext context) : base(info, context)
        { 
        }

        /// <summary>
        /// string.Format runs before the base call, e.g. ("Vault {0} missing", 7) gives "Vault 7
        /// missing". A lone string argument binds to the plain message constructor and is not
        /// formatted.
        /// </summary>
        public QuasaRoCoreException(string format, params object[] args)
            : this(string.Format(format, args))
        {
        }
    }
}
