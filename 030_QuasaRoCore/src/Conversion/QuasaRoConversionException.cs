using System;

namespace QuasaRo.Core.Conversion
{
    /// <summary>
    /// Exception raised when converting media fails.
    /// </summary>
    public class QuasaRoConversionException : QuasaRoCoreException
    {
        public QuasaRoConversionException(string message) : base(message)
        {
        }

        public QuasaRoConversionException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
