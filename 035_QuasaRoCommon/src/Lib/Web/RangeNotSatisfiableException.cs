using System;
using System.Runtime.Serialization;

namespace QuasaRo.Common.Lib.Web
{
    /// <summary>
    /// A requested byte range lies outside the content (HTTP 416).
    /// </summary>
    [Serializable]
    public class RangeNotSatisfiableException : QuasaRoException
    {
        public RangeNotSatisfiableException(string message) : base(message)
        {
        }

        public RangeNotSatisfiableException(long requestedOffset, long requestedLength, long validLength)
            : base($"Range {requestedOffset}/{requestedLength} is not satisfiable for length {validLength}")
        {
            RequestedOffset = requestedOffset;
            RequestedLength = requestedLength;
            ValidLength = validLength;
        }

        protected RangeNotSatisfiableException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public long RequestedOffset { get; }

        public long RequestedLength { get; }

        public long ValidLength { get; }
    }
}
