/*
 * Serializable exception raised when content cannot be found, plus a narrower auxiliary variant
 * that accepts only a message.
 */
using System;

namespace QuasaRo.Core.Common.Exceptions
{
    [Serializable]
    public class ContentNotFoundException : QuasaRoCoreException
    {
        public ContentNotFoundException()
        {
        }

        public ContentNotFoundException(string message) : base(message)
        {
        }

        public ContentNotFoundException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Derives from ContentNotFoundException, so any handler catching the base type also receives
    /// this variant.
    /// </summary>
    public class AuxiliaryContentNotFoundException : ContentNotFoundException
    {
        public AuxiliaryContentNotFoundException(string message) : base(message)
        {
        }
    }
}
