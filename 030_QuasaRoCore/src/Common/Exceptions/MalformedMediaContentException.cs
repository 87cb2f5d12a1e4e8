/*
 * Exception for malformed media content that can carry the offending MediaContent, writing it into
 * serialization data and reading it back alongside the base exception state.
 */
using System;
using System.Runtime.Serialization;
using QuasaRo.Core.Common.Data;

namespace QuasaRo.Core.Common.Exceptions
{
    [Serializable]
    public class MalformedMediaContentException : QuasaRoCoreException
    {
        public MediaContent MediaContent { get; set; }

        public MalformedMediaContentException()
        {
        }

        public MalformedMediaContentException(MediaContent content, string message) : this(message)
        {
            this.MediaContent = content;
        }

        public MalformedMediaContentException(string message) : base(message)
        {
        }

        public MalformedMediaContentException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public MalformedMediaContentException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // Reads the entry written by GetObjectData under the same key; the two key strings
            // must stay identical.
            MediaContent = info.GetValue("MediaContent", typeof(MediaContent)) as MediaContent;
        }

        public MalformedMediaContentException(string format, params object[] args)
          : this(string.Format(format, args))
        {
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("MediaContent", this.MediaContent);

            // The base call adds the message and inner exception, so both custom and standard
            // state reach the serialized form.
            base.GetObjectData(info, context);
        }


    }
}
