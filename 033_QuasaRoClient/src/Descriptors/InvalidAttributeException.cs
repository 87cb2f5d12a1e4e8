/*
 * Exception for an invalid attribute whose Message always puts a fixed prefix before the base
 * message.
 */
using System;
using System.Runtime.Serialization;

namespace QuasaRo.Client.Descriptors
{
  public class InvalidAttributeException : Exception
  {
    /// <summary>
    /// The prefix is added on every read, so an empty message still yields the prefix on its own.
    /// </summary>
    public override string Message => "The attribute is invalid: " + base.Message;

    public InvalidAttributeException() { }
    public InvalidAttributeException(string message) : base(message) { }
    public InvalidAttributeException(string message, Exception innerException) : base(message, innerException) { }

    public InvalidAttributeException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }

    public InvalidAttributeException(string format, params object[] args) : this(string.Format(format, args))
    {
    }
  }
}
