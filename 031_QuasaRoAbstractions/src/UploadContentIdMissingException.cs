using System;

namespace QuasaRo.Abstractions
{
    /// <summary>
    /// The exception that is thrown when required uploadContentId property is missing from Json object.
    /// </summary>
    public class UploadContentIdMissingException : ArgumentException
    {
        /// <summary>
        /// Derives from ArgumentException, so handlers for ArgumentException catch it too.
        /// ParamName is not set.
        /// </summary>
        public UploadContentIdMissingException() : base("Json object is missing uploadContentId property")
        {
        }
    }
}
