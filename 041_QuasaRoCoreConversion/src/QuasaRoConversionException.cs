/*
 * Conversion exception that only passes its message and optional inner exception to
 * QuasaRoCoreException.
 */
using System;

namespace QuasaRo.Core.Conversion
{
  public class QuasaRoConversionException : QuasaRoCoreException
  {
    public QuasaRoConversionException(string message) : base(message)
    {
    }

    public QuasaRoConversionException(string message, Exception innerException) : base(message,
      innerException)
    {
    }
  }
}
