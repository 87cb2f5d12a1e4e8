/*
 * Exception raised when media item data can't be mapped onto a descriptor, for example when one
 * metadata mapping matches more than one metadata entry. It supports binary serialization and has
 * a format-string constructor.
 */
using System;
using System.Runtime.Serialization;

namespace QuasaRo.Client.Descriptors
{
  [Serializable]
  public class FindMediaItemParserException : Exception
  {
    public FindMediaItemParserException() { }
    public FindMediaItemParserException(string message) : base(message) { }
    public FindMediaItemParserException(string message, Exception innerException) : base(message, innerException) { }

    public FindMediaItemParserException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }

    /// <summary>
    /// Builds the message with string.Format before delegating, so placeholders that don't match
    /// args throw FormatException here.
    /// </summary>
    public FindMediaItemParserException(string format, params object[] args) : this(string.Format(format, args))
    {
    }

    public override void GetObjectData(SerializationInfo info, StreamingContext context)
    {
      base.GetObjectData(info, context);
    }
  }
}
