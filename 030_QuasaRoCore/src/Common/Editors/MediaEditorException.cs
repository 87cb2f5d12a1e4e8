/*
 * Exception type offering the usual Exception constructors, a format-string constructor and
 * serialization support.
 */
using System;
using System.Runtime.Serialization;

namespace QuasaRo.Core.Common.Editors
{
	[Serializable]
	public class MediaEditorException : Exception
	{
		public MediaEditorException()
		{
		}

		public MediaEditorException(string message)
			: base(message)
		{
		}

		public MediaEditorException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		public MediaEditorException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}

		/// <summary>
		/// Formats before construction, so bad placeholders throw FormatException here; a (string,
		/// Exception) call still binds to the inner-exception overload.
		/// </summary>
		public MediaEditorException(string format, params object[] args) : this(string.Format(format, args))
		{

		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			// The class adds no fields, so the base data suffices.
			base.GetObjectData(info, context);
		}
	}
}
