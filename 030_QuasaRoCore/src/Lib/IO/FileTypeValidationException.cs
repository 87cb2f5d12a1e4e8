using System;

namespace QuasaRo.Core.Lib.IO
{
    /// <summary>
    /// A file whose name, content type or content is not of an allowed type.
    /// </summary>
    public class FileTypeValidationException : Exception
    {
        public FileTypeValidationException(string message) : base(message)
        {
        }
    }
}
